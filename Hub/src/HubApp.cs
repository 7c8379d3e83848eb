/*
 * Wraps the init, update and view functions of an F# model-update-view loop as FSharpFunc
 * subclasses so they can be passed where F# function values are expected, and sets up the Avalonia
 * application. Each wrapper has one shared static Instance and simply forwards to Update or Views.
 * The App class applies the Fluent dark theme and opens MainWindow on desktop.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.FuncUI.Types;
using Microsoft.FSharp.Core;
using Command = Microsoft.FSharp.Collections.FSharpList<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<Model.Msg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>;

/// <summary>
/// Application entry wiring: the init, update and view functions of the
/// model-update-view loop, and the Avalonia application that opens the main window.
/// </summary>
public static partial class HubApp {

    /// <summary>Produces the initial model and startup commands.</summary>
    internal sealed class InitFunction : FSharpFunc<Unit, Tuple<Model.AppModel, Command>> {

        internal static readonly InitFunction Instance = new InitFunction();

        internal InitFunction() {
        }

        /// <summary>
        /// The Unit argument carries no data and is ignored.
        /// </summary>
        public override Tuple<Model.AppModel, Command> Invoke(Unit unit) {
            return Update.init();
        }
    }

    /// <summary>Applies a message to the model.</summary>
    internal sealed class UpdateFunction : OptimizedClosures.FSharpFunc<Model.Msg, Model.AppModel, Tuple<Model.AppModel, Command>> {

        internal static readonly UpdateFunction Instance = new UpdateFunction();

        internal UpdateFunction() {
        }

        /// <summary>
        /// Overriding the two-argument Invoke of OptimizedClosures lets a caller pass the message
        /// and model in one call rather than going through an intermediate closure.
        /// </summary>
        public override Tuple<Model.AppModel, Command> Invoke(Model.Msg msg, Model.AppModel model) {
            return Update.update(msg, model);
        }
    }

    /// <summary>Renders the model.</summary>
    internal sealed class ViewFunction : OptimizedClosures.FSharpFunc<Model.AppModel, FSharpFunc<Model.Msg, Unit>, IView> {

        internal static readonly ViewFunction Instance = new ViewFunction();

        internal ViewFunction() {
        }

        public override IView Invoke(Model.AppModel model, FSharpFunc<Model.Msg, Unit> dispatch) {
            return Views.view(model, dispatch);
        }
    }

    public class App : Application {

        public override void Initialize() {
            // Initialize runs before OnFrameworkInitializationCompleted, so the theme is in place
            // before the window is created.
            Styles.Add(new Avalonia.Themes.Fluent.FluentTheme());
            RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
        }

        public override void OnFrameworkInitializationCompleted() {
            // Other lifetimes leave MainWindow unset.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) {
                desktop.MainWindow = new MainWindow();
            }
        }
    }
}
