using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace RENROTOR.Utils
{
    class WindowForeground
    {
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd); 
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, int dwExtraInfo);
        const int VK_LCONTROL = 162; //Left Control key code
        const int EXTENDEDKEY = 0x1;
        const int KEYUP = 0x2;
        
        /// <summary>
        /// Returns true only when the form was already in front; otherwise it tries to activate it
        /// and returns false even if that works.
        /// </summary>
        public static bool BringToFront(Form winForm)
        {                       
            if (GetForegroundWindow() == winForm.Handle)
            {                
                return true;
            }
            
            //Ensure the window is visible
            winForm.Show();

            //If it is minimised, unminimize it
            if (winForm.WindowState == FormWindowState.Minimized)
            {
                winForm.WindowState = FormWindowState.Normal;
            }

            //Set the focus and activate            
            winForm.Focus();
            winForm.Activate();

            //Simulate the pressed left Control key so the form can be focused. Otherwise Windows will prevent form activation.
            keybd_event(VK_LCONTROL, 0x45, EXTENDEDKEY, 0);
            // The key must be released again or Control would stay logically held.
            keybd_event(VK_LCONTROL, 0x45, EXTENDEDKEY | KEYUP, 0);
            
            SetForegroundWindow(winForm.Handle);

            return false;
        }

    }
}
