/*
 * Ten members numbered consecutively from 1 to 10, so the default value 0 names no member.
 */
namespace DataAccessLibrary.Model.Enums.Database
{
    public enum VisualizationType
    {
        Stringa = 1,
        Data = 2,
        Tempo = 3,
        Intero = 4,
        Decimale = 5,
        Associazione = 6,
        Nascosto = 7,
        Immagine = 8,
        Flag = 9,
        MultiLine = 10
    }
}
