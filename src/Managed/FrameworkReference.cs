/*
 * Names a framework reference read by Project; ToString returns that name, possibly null.
 */
namespace Managed;

public class FrameworkReference
{
    public string? Name { get; set; }

    public override string? ToString()
    {
        return Name;
    }
}
