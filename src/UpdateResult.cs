/*
 * Holds the outcome of an update run; the window reads only its Manifest.
 */
namespace EvroNex;

public class UpdateResult
{
    public Manifest Manifest = new();
    public int Downloaded;
    public long Bytes;
    public bool UpToDate;
}
