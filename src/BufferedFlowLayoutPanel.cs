/*
 * Flow layout panel that double-buffers painting and repaints fully on resize.
 */
namespace KantanBroadcast;
using System.Windows.Forms;

internal sealed class BufferedFlowLayoutPanel : FlowLayoutPanel
{
    public BufferedFlowLayoutPanel() { DoubleBuffered=true; ResizeRedraw=true; }
}
