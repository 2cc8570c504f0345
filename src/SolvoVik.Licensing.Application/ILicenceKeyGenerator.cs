/*
 * Declares a contract that produces a licence key string, whose optional prefix defaults to "DF".
 */
namespace SolvoVik.Licensing.Application;

public interface ILicenceKeyGenerator
{
    string Generate(string prefix = "DF");
}
