/*
 * Eight navigation targets; First has value zero, so it is the default.
 */
namespace DataAccessLibrary.Model.Enums.Database
{
    public enum MoveTo { First, Previous, PreviousIncludeCurrent, Current, Next, NextIncludeCurrent, Last, All };
}
