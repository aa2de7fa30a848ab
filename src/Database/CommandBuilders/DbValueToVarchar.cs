/*
 * Abstract per-provider contract for rendering .NET values as SQL literal text. It also supplies
 * the provider's statement terminator, an identity column type name and an identity query.
 */
using System;

namespace DataAccessLibrary.Database.CommandBuilders
{
    public abstract class DbValueToVarchar
    {
        public abstract string StatementTerminator { get; }

        public abstract string GetBinaryValue(byte[] value);

        public abstract string GetBooleanValue(bool value);

        public abstract string GetDateTimeValue(DateTime value);

        public abstract string GetDecimalValue(object value);

        public abstract string GetIdentityType(System.Type dataType);

        public abstract string GetIdentityValue(string identityType);

        public abstract string GetIntegerValue(object value);

        public abstract string GetNullValue();

        public abstract string GetStringValue(object value);

    }

}
