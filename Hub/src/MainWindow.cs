using System;
using Avalonia.FuncUI.Hosts;
using Avalonia.FuncUI.Types;
using Avalonia.Threading;
using Elmish;
using Microsoft.FSharp.Core;
using Dispatch = Microsoft.FSharp.Core.FSharpFunc<Model.Msg, Microsoft.FSharp.Core.Unit>;

/// The hub's window: runs the model-update-view loop and shows each view in itself.
public sealed class MainWindow : HostWindow
{
    public MainWindow()
    {
        Title = "Arena Tower Defense · Hub";
        Width = 1100;
        Height = 760;
        var program = ProgramModule.mkProgram(HubApp.InitFunction.Instance, HubApp.UpdateFunction.Instance, HubApp.ViewFunction.Instance);
        // Each new model is shown on the UI thread; the first view builds the controls.
        program = ProgramModule.withSetState(
            FuncConvert.FromAction<Model.AppModel, Dispatch>((model, dispatch) => OnUiThread(() => Update(HubApp.ViewFunction.Instance.Invoke(model, dispatch)))),
            program);
        // Messages come from the server, the game process and the relay on other threads: the
        // loop runs them one at a time on the UI thread.
        program = ProgramModule.withSyncDispatch(
            FuncConvert.FromFunc<Dispatch, Dispatch>(dispatch => FuncConvert.FromAction<Model.Msg>(msg => OnUiThread(() => dispatch.Invoke(msg)))),
            program);
        ProgramModule.runWith(null, program);
    }

    static void OnUiThread(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess()) action();
        else Dispatcher.UIThread.Post(action);
    }
}
