/*
 * Declares a viewer that exposes only its read-only ViewerSetting.
 */
using Newtonsoft.Json.Linq;

namespace BelraVel
{
    public interface IViewer
    {
        ViewerSetting Setting { get; }
    }
}
