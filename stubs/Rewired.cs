// Stand-in for the Rewired input plug-in, which can't be had here. The drive train imports the
// namespace and calls nothing from it, so it stays empty.
namespace Rewired
{
}
