/*
 * Declares a callback type that receives one Win32_Process object.
 */
namespace WMI.Win32
{
    public delegate void ProcessEventHandler(Win32_Process proc);
}
