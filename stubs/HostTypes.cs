// Plain stand-in for the host suite's own types that src/ names. The workflow engine is a whole
// program and is not rebuilt: src/ calls no member of these, so they are empty.

namespace PrireNor.WFES
{
    public interface ICAPIWorkItem
    {
    }
}

namespace PrireNor.UI.Util
{
    public class CButtonInfo
    {
    }
}

namespace PrireNor.Authentication
{
    public class CCredential
    {
    }
}

namespace PrireNor.PAL
{
    public interface IBaseEntity
    {
    }
}

namespace PrireNor.Util
{
    public interface IXPathable
    {
    }
}
