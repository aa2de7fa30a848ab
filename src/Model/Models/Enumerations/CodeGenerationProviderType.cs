namespace DataAccessLibrary.Model.Models.Enumerations
{
    /// <summary>
    /// The CodeDom language of generated code.
    /// </summary>
    public enum CodeGenerationProviderType
    {
        CSharpCodeProvider
    }
}
