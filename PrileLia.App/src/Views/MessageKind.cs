/*
 * Four message categories: question, warning, error and information.
 */
namespace PrileLia.App.Views;

public enum MessageKind{Question,Warning,Error,Info}
