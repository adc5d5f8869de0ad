// Stand-in for ComponentOne's C1.C1Excel, which no registry serves: the namespace that the sources name, and nothing more.
namespace C1.C1Excel
{
}
