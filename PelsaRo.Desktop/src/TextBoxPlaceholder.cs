using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PelsaRo.Desktop
{
    /// <summary>
    /// TextBox.PlaceholderText for .NET Framework, which lacks it: the grey cue text Windows shows
    /// in an empty box (EM_SETCUEBANNER), set once the box has its window handle.
    /// </summary>
    internal static class TextBoxPlaceholder
    {
        private const int EM_SETCUEBANNER = 0x1501;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        extension(TextBox textBox)
        {
            public string PlaceholderText
            {
                set
                {
                    void Apply()
                    {
                        try
                        {
                            SendMessage(textBox.Handle, EM_SETCUEBANNER, IntPtr.Zero, value);
                        }
                        catch (TypeLoadException) // DllNotFoundException or EntryPointNotFoundException
                        {
                            // Without user32 or its entry point (Mono off Windows) the box shows no cue text.
                        }
                    }

                    if (textBox.IsHandleCreated) Apply();
                    else textBox.HandleCreated += (_, _) => Apply();
                }
            }
        }
    }
}
