// Stand-in for the Doomy Voice client that the setup downloads and starts: it only shows that it ran.
using System.Windows.Forms;

namespace DoomyVoice;

internal static class Program
{
    private static void Main() => MessageBox.Show("Doomy Voice");
}
