/*
 * Provides a static message hook whose body ignores its argument and returns at once.
 */
using System.Windows;

namespace Renmenia
{
    public static class DEBUG
    {
        public static void ShowMessage(string s)
        {
        }
    }
}
