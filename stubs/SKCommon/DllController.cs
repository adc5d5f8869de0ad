// Stand-in for DllController of SKCommon, the maker's common library, which is not published:
// only handed on, never called.
namespace SKCommon
{
    public class DllController
    {
    }
}
