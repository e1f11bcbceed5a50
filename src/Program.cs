/*
 * Runs the Client window on an STA thread until it closes.
 */
using System;
using System.Windows.Forms;

namespace SpeakerShare
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new Client());
        }
    }
}
