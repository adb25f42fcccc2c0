/*
 * Tree view that discards window message 515, which the existing comment describes as a double
 * click. The message gets a zero result and never reaches the base TreeView handling, while every
 * other message passes through.
 */
using System;
using System.Windows.Forms;

namespace Selrinor
{
    public class NoDoubleClickTreeView : TreeView
    {
        /// <summary>
        /// Windows Proc Override
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 515)
            {
                // ignore double click
                m.Result = IntPtr.Zero;
            }
            else
            {
                base.WndProc(ref m);
            }
        }
        
    }
}
