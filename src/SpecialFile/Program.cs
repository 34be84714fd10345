/*
 * Starts a fixed executable path and returns without waiting for it.
 */
namespace SpecialFile
{
    class Program
    {
        static void Main(string[] args)
        {
            Process.LaunchApp("\\sdmmcdisk\\finishos.exe", "", false);
        }
    }
}
