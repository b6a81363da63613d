/*
 * Declares a callback type that receives analytics send status arguments.
 */
using Nokia.Analytics;

namespace Regulatory
{
    public delegate void HandleSendCompleteHandler(AnalyticsSendStatusArgs e);
}
