/*
 * Reports a text field's new value: Value holds the text, and FieldName names the field it came
 * from.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace RealEstatePOS.ViewModels.Messages.TextFields
{
    class TextFieldValueChangedMsg : ValueChangedMessage<string>
    {
        public TextFieldValueChangedMsg(string fieldName, string value) : base(value) => FieldName = fieldName;
        public string FieldName { get; set; }
    }
}
