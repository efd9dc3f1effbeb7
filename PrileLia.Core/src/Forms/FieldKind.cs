namespace PrileLia.Core.Forms;

/// <summary>What kind of form field a widget belongs to.</summary>
public enum FieldKind { Unknown, Button, CheckBox, Radio, ComboBox, ListBox, Text, Signature }
