/*
 * Contract for turning a SHA-256 hash into signature bytes.
 */
namespace TalnoTor.Rksv
{
    public interface ISignierer
    {
        byte[] Signieren(byte[] sha256);
    }
}
