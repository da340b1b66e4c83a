/*
 * Declares a contract for converting typed values to and from strings.
 */
namespace SL.BL.Service
{
    public interface ISerializer
    {
        T DeSerialize<T>(string data);
        T OdataDeSerialize<T>(string data);
        string Serialize<T>(T data);
    }
}
