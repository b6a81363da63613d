// The namespace the enum files import; it holds nothing of its own.
namespace Com.Nokia.StandbyScreen
{
}
