/*
 * Signs the user out after a confirmation. The license seat release and token removal run on a
 * background thread so Revit's UI is not blocked. The outcome is then passed back to the UI
 * thread, where the account button is refreshed and a toast or dialog reports the result. When
 * there is nothing to sign out, only an info dialog is shown.
 */
using System;
using System.Threading;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.I18n;
using Garvavel.Core.Licensing.Server;
using Garvavel.Core.State;
using Garvavel.Revit2024.Telemetry;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Commands;

/// <summary>
/// Garvavel — Sign out: releases the machine's license seat on the licensing server and
/// deletes the token, on a background thread. When only the local sign-out succeeded, the
/// user is told so in a dialog.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class SignOutCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        nint owner = commandData.Application.MainWindowHandle;
        if (!AccountSignOut.HasSomethingToSignOut())
        {
            VitDialog.Info(owner, "Garvavel", L.T("signout.none"), null, L.T("common.close"));
            return Result.Succeeded;
        }
        if (!VitDialog.Confirm(owner, "Garvavel",
            L.T("signout.head"), L.T("signout.yes"), L.T("common.cancel"), L.T("signout.body")))
            return Result.Cancelled;
        // The dispatcher is captured on Revit's UI thread before the worker starts, because the
        // worker must hand its UI work back through it rather than touch windows itself.
        var disp = Dispatcher.CurrentDispatcher;
        // The thread is a background thread, so it does not keep the process alive if Revit exits
        // mid-request.
        new Thread(() =>
        {
            SignOutResult result;
            // Any exception from Run is treated as LocalOnly, so the user still sees the
            // local-only dialog; only the exception type name is logged.
            try { result = AccountSignOut.Run(new HttpLeaseTransport()); }
            catch (Exception ex) { GarvavelLog.Write("revit_signout_failed", ex.GetType().Name); result = SignOutResult.LocalOnly; }
            disp.BeginInvoke(new Action(() =>
            {
                GarvavelApp.RefreshAccountButton();
                // A result other than Released or LocalOnly refreshes the account button but shows
                // no message.
                if (result == SignOutResult.Released)
                    GarvavelToast.ShowSuccess(L.T("signout.done"), owner);
                else if (result == SignOutResult.LocalOnly)
                    VitDialog.Info(owner, "Garvavel", L.T("signout.done"), L.T("signout.localOnly"),
                        L.T("common.close"));
            }));
        })
        { IsBackground = true, Name = "Garvavel.SignOut" }.Start();
        return Result.Succeeded;
    }
}
