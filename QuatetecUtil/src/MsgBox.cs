/*
 * Shows modal Windows Forms message boxes for errors, information and warnings, each titled with
 * one static caption shared across the process. The caption is read at each call, so setting it
 * affects every box shown afterwards. MsgBox adds no members and only gives MsgBoxImpl's static
 * methods a shorter name.
 */
using System;

namespace Quatetec.Util
{
  public class MsgBox : MsgBoxImpl
  {
  }

  public class MsgBoxImpl
  {
    /// <summary>
    /// Static, so a single caption serves every box from any caller.
    /// </summary>
    private static string g_sCaption;

    public static string Caption
    {
      get { return g_sCaption; }
      set { g_sCaption = value; }
    }

    public static void ShowError(string sMessage, Action fnPositiveResultHandler = null, Action fnNegativeResultHandler = null)
    {
            // The Hand icon is the stop sign that Windows uses for errors.
            System.Windows.Forms.MessageBox.Show(sMessage, MsgBoxImpl.Caption, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
        }

  public static void ShowInfo(string sMessage, Action fnPositiveResultHandler = null, Action fnNegativeResultHandler = null, bool fHideCancel = false)
  {
      // A true fHideCancel shows OK alone; otherwise the box shows OK and Cancel.
      System.Windows.Forms.MessageBoxButtons buttons = fHideCancel ? System.Windows.Forms.MessageBoxButtons.OK : System.Windows.Forms.MessageBoxButtons.OKCancel;
      System.Windows.Forms.MessageBox.Show(sMessage, MsgBoxImpl.Caption, buttons, System.Windows.Forms.MessageBoxIcon.Information);
    }

    public static void ShowWarning(string sMessage, Action fnPositiveResultHandler = null, Action fnNegativeResultHandler = null)
    {
      System.Windows.Forms.MessageBoxButtons buttons = System.Windows.Forms.MessageBoxButtons.OK;
      System.Windows.Forms.MessageBox.Show(sMessage, MsgBoxImpl.Caption, buttons, System.Windows.Forms.MessageBoxIcon.Warning);
    }
  }
}
