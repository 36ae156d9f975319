using SimpleJSON;

namespace BIMUnity
{
    /// <summary>
    /// A payload of an OutletModel: its own JSON.
    /// </summary>
    public interface OutletModelDelegate
    {
        JSONNode toModel();
    }
}
