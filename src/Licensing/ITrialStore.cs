/*
 * Abstracts trial record storage: read all stored strings, write a record.
 */
namespace AntennaCore.Licensing;

public interface ITrialStore
{
    IReadOnlyList<string> ReadAll();
    void WriteAll(string record);
}
