/*
 * Members are powers of two from 1 to 16, so zero names no member.
 */
namespace DataAccessLibrary.Model.Enums.Database
{
    public enum TextBoxType
    {
        TextBox = 1,
        IntegerTextBox = 2,
        PositiveIntegerTextBox = 4,
        FloatTextBox = 8,
        PositiveFloatTextBox = 16
    }
}
