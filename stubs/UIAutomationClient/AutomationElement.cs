// Stand-in for UI Automation (UIAutomationClient 4.0.0.0): just AutomationElement.FocusedElement and
// its Current.IsPassword, answered from the `focus password|text` line of the win32 stand-in.
using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows.Automation
{
    public sealed class AutomationElement
    {
        [DllImport("user32.dll")] static extern int stub_focus_is_password();

        public struct AutomationElementInformation
        {
            readonly bool password;
            internal AutomationElementInformation(bool password) { this.password = password; }
            public bool IsPassword { get { return password; } }
        }

        public static AutomationElement FocusedElement { get { return new AutomationElement(); } }
        public AutomationElementInformation Current { get { return new AutomationElementInformation(stub_focus_is_password() != 0); } }
    }
}
