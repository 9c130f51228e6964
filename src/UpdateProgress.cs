/*
 * Carries one progress report from the update engine to the window's bar and labels.
 */
namespace EvroNex;

public class UpdateProgress
{
    public bool Indeterminate;
    public double Percent;                 // 0..100
    public string Status = "";
    public string Detail = "";
    public string Speed = "";
    public string Eta = "";
}
