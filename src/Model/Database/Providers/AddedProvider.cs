namespace DataAccessLibrary.Model.Database.Providers
{
    /// <summary>
    /// A provider the library does not know, registered by the caller in DataBase.AddedProviders
    /// under its invariant name: its parameter prefix, script collector and dialect hooks.
    /// </summary>
    public abstract class AddedProvider
    {
        public string ParameterPrefix { get; set; }

        public CustomValue CustomValue { get; set; }

        public DatabaseScriptCreator DatabaseScriptCreator { get; set; }

        public abstract string CustomPostArrangeSelect(string select, string orderedBaseSelect);

        public abstract string CustomToChar(string valueField, string descriptionFields);
    }

    /// <summary>
    /// Paging SQL of a provider without SELECT TOP.
    /// </summary>
    public abstract class CustomValue
    {
        public abstract string CustomTopSql(bool isFirst, int numberOfRows, ref string hintClause);

        public abstract string CustomMoveFirstCore(string select, int maxNumberOfRows);
    }

    /// <summary>
    /// Collects a provider's script batch by batch.
    /// </summary>
    public abstract class DatabaseScriptCreator
    {
        public abstract void CreateScript(string sqlText, object[] parameters);

        public abstract string GetCreatedScript();
    }
}
