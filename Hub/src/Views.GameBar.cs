/*
 * Builds two Avalonia FuncUI views: a dark rounded panel that lists the model's log lines, and the
 * game control bar. The bar reads the game state, the connected client count and the last arena
 * lookup result. From these it picks the launch button's label, style and enabled flag, and a
 * status line, then lays out one row of title, launch, reset and status buttons plus the status
 * text. When the game is closed and the lookup failed, a wrapped error message listing the
 * searched paths is stacked under that row. Button clicks are wired to handler objects constructed
 * with dispatch.
 */
using System.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.FuncUI;
using Avalonia.FuncUI.Builder;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using static Engine;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using static Model;
using static Microsoft.FSharp.Core.FSharpValueOption<Microsoft.FSharp.Core.FSharpFunc<System.Tuple<object, object>, bool>>;
using DSL = Avalonia.FuncUI.DSL;
using Types = Avalonia.FuncUI.Types;
using ViewBuilder = Avalonia.FuncUI.DSL.ViewBuilder;

public static partial class Views
{
    /// <summary>
    /// Wraps a ListBox in a Border with a padded, rounded dark background; the list's items come
    /// straight from model.Log, and each item is drawn as a DockPanel row by LineRowView.Instance
    /// through a Line data template.
    /// </summary>
    internal static Types.IView LineFeed(AppModel model)
    {
        // The ListBox is made transparent so the border's color shows behind the rows; ItemsSource
        // is bound to the model's Log collection itself.
        var panel = ListModule.OfArray(new Types.IAttr<Border>[]
        {
            DSL.Border.background<Border>("#1E2128"),
            DSL.Border.padding<Border>(10d),
            DSL.Decorator.cornerRadius<Border>(8d),
            DSL.Decorator.child<Border>(ViewBuilder.Create<ListBox>(ListModule.OfArray(new Types.IAttr<ListBox>[]
            {
                AttrBuilder<ListBox>.CreateProperty<IEnumerable>(ItemsControl.ItemsSourceProperty, model.Log, ValueNone),
                DSL.TemplatedControl.background<ListBox>("Transparent"),
                AttrBuilder<ListBox>.CreateProperty<IDataTemplate>(ItemsControl.ItemTemplateProperty,
                    DataTemplateView<Line>.create<Types.IView<DockPanel>, object>(LineRowView.Instance), ValueNone),
            })))
        });

        return ViewBuilder.Create<Border>(panel);
    }

    /// <summary>
    /// Returns a StackPanel with 6 units of spacing whose first child is the control row and whose
    /// optional second child is the missing-file message.
    /// </summary>
    internal static Types.IView gameBar(AppModel model, FSharpFunc<Msg, Unit> dispatch)
    {
        // The collector gathers the row views; it is closed once at the end by AddManyAndClose,
        // which appends the missing-file list and yields the F# list given to the panel.
        var rows = default(ListCollector<Types.IView>);

        string launchLabel;
        bool launchAccent;
        bool launchEnabled;
        // Each game state sets the launch button's label, accent and enabled flag; the
        // transitional Opening and Closing states disable it so it cannot be clicked again
        // while a change is in progress.
        switch (model.Game.Tag)
        {
            case GameState.Tags.Closed:
            // Any tag not listed falls back to the Closed look, so every path assigns all
            // three launch values.
            default:
                launchLabel = "Iniciar jogo";
                launchAccent = true;
                launchEnabled = true;
                break;
            case GameState.Tags.Opening:
                launchLabel = "Abrindo...";
                launchAccent = true;
                launchEnabled = false;
                break;
            case GameState.Tags.Running:
                launchLabel = "Fechar jogo";
                launchAccent = false;
                launchEnabled = true;
                break;
            case GameState.Tags.Closing:
                launchLabel = "Fechando...";
                launchAccent = false;
                launchEnabled = false;
                break;
        }

        string statusText;
        // The guarded Running case comes before the plain one, so a positive client count matches
        // it. For example, with GameClients of 2 it yields "aberto e conectado no hub · " followed
        // by the running path. With 0 it falls through to the plain case.
        switch (model.Game.Tag)
        {
            // Running splits on GameClients: a positive value shows the game as connected to the
            // hub, zero or less as still connecting, and both variants show the running path.
            case GameState.Tags.Running when model.GameClients > 0:
                // The cast to GameState.Running holds because the tag check has already matched
                // Running.
                statusText = "aberto e conectado no hub · " + ((GameState.Running)model.Game).Item.Path;
                break;
            case GameState.Tags.Running:
                statusText = "aberto, conectando no hub... · " + ((GameState.Running)model.Game).Item.Path;
                break;
            default:
                // Once the game has stopped, a successful last result is shown after "fechado";
                // any other state, including Opening and Closing, leaves the status text empty.
                if (model.Game.IsClosed && model.Arena.IsOk)
                {
                    statusText = "fechado · " + model.Arena.ResultValue;
                    break;
                }

                statusText = "";
                break;
        }

        // Holds zero or one view, so appending it to the rows adds the error text only when it
        // applies.
        FSharpList<Types.IView> missingFile;
        // An Error result carries the candidate paths that were searched.
        if (model.Game.IsClosed && model.Arena.IsError)
        {
            var candidates = model.Arena.ErrorValue;
            // Each candidate is passed through PathFormatter.Instance and the results are joined
            // with newlines. With two candidates the message lists both paths on separate lines
            // between the header and the export hint.
            var msg = "Não achei o jogo exportado ("
                      + GameLauncher.arena.Exe
                      + "). Procurei em:\n"
                      + StringModule.Concat("\n", ListModule.Map<string, string>(PathFormatter.Instance, candidates))
                      + "\nExporte o jogo pelo Godot (veja o README) e clique em Iniciar jogo.";
            // A one-element list holding a wrapped orange-tinted TextBlock, indented 54 units from
            // the left.
            missingFile = FSharpList<Types.IView>.Cons(
                ViewBuilder.Create<TextBlock>(ListModule.OfArray(new[]
                {
                    AttrBuilder<TextBlock>.CreateProperty<string>(TextBlock.TextProperty, msg, ValueNone),
                    DSL.TextElement.foreground<TextBlock>("#FF8A65"),
                    AttrBuilder<TextBlock>.CreateProperty<double>(TextElement.FontSizeProperty, 12d, ValueNone),
                    AttrBuilder<TextBlock>.CreateProperty<TextWrapping>(TextBlock.TextWrappingProperty,
                        TextWrapping.Wrap, ValueNone),
                    DSL.Layoutable.margin<TextBlock>(54d, 0d, 0d, 0d),
                })), FSharpList<Types.IView>.Empty);
        }
        else
        {
            // An empty list, so AddManyAndClose adds nothing and the panel holds only the control
            // row.
            missingFile = FSharpList<Types.IView>.Empty;
        }

        // The launch button has a fixed width of 130, so its width stays the same across all four
        // labels. It gets the "accent" class only when launchAccent is true. The status text is
        // capped at 420 wide and trimmed with an ellipsis, which shortens a long path instead of
        // widening the row.
        rows.Add(row(ListModule.OfArray(new Types.IView[]
        {
            rowTitle("Jogo"),
            ViewBuilder.Create<Button>(ListModule.OfArray(new Types.IAttr<Button>[]
            {
                AttrBuilder<Button>.CreateProperty<string>(ContentControl.ContentProperty, launchLabel, ValueNone),
                DSL.StyledElement.classes<Button>(launchAccent
                    ? FSharpList<string>.Cons("accent", FSharpList<string>.Empty)
                    : FSharpList<string>.Empty),
                AttrBuilder<Button>.CreateProperty<bool>(InputElement.IsEnabledProperty, launchEnabled, ValueNone),
                AttrBuilder<Button>.CreateProperty<double>(Layoutable.WidthProperty, 130d, ValueNone),
                AttrBuilder<Button>.CreateProperty<HorizontalAlignment>(
                    ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center, ValueNone),
                AttrBuilder<Button>.CreateSubscription<RoutedEventArgs>(Button.ClickEvent,
                    new StartButtonHandler(dispatch), null)
            })),
            ViewBuilder.Create<Button>(ListModule.OfArray(new Types.IAttr<Button>[]
            {
                AttrBuilder<Button>.CreateProperty<string>(ContentControl.ContentProperty, "Reiniciar partida",
                    ValueNone),
                AttrBuilder<Button>.CreateSubscription<RoutedEventArgs>(Button.ClickEvent,
                    new ResetButtonHandler(dispatch), null)
            })),
            ViewBuilder.Create<Button>(ListModule.OfArray(new Types.IAttr<Button>[]
            {
                AttrBuilder<Button>.CreateProperty<string>(ContentControl.ContentProperty, "Status do jogo",
                    ValueNone),
                AttrBuilder<Button>.CreateSubscription<RoutedEventArgs>(Button.ClickEvent,
                    new StatusButtonHandler(dispatch), null)
            })),
            ViewBuilder.Create<TextBlock>(ListModule.OfArray(new[]
            {
                AttrBuilder<TextBlock>.CreateProperty<string>(TextBlock.TextProperty, statusText, ValueNone),
                DSL.TextElement.foreground<TextBlock>("#7C8592"),
                AttrBuilder<TextBlock>.CreateProperty<double>(TextElement.FontSizeProperty, 12d, ValueNone),
                AttrBuilder<TextBlock>.CreateProperty<VerticalAlignment>(Layoutable.VerticalAlignmentProperty,
                    VerticalAlignment.Center, ValueNone),
                AttrBuilder<TextBlock>.CreateProperty<TextTrimming>(TextBlock.TextTrimmingProperty,
                    TextTrimming.CharacterEllipsis, ValueNone),
                AttrBuilder<TextBlock>.CreateProperty<double>(Layoutable.MaxWidthProperty, 420d, ValueNone),
            }))
        })));

        // Closing the collector here adds the missing-file view, if any, after the control row.
        return ViewBuilder.Create<StackPanel>(ListModule.OfArray(new[]
        {
            AttrBuilder<StackPanel>.CreateProperty<double>(StackPanel.SpacingProperty, 6d, ValueNone),
            DSL.Panel.children<StackPanel>(rows.AddManyAndClose(missingFile))
        }));
    }
}
