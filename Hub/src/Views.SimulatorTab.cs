/*
 * Builds the simulator tab as a FuncUI view tree and defines the small function objects used as
 * event callbacks and item renderers. simulatorTab reads the current AppModel and the engine's
 * ArenaConfig, and wires each input and button to a handler that turns the UI event into a
 * Model.Msg passed to dispatch. The view holds no state of its own and is rebuilt from the model.
 * Handler classes keep the dispatch or callback they were built with, while the stateless
 * renderers expose one shared Instance.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.FuncUI.Builder;
using Avalonia.FuncUI.Types;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using ViewBuilder = Avalonia.FuncUI.DSL.ViewBuilder;

public static partial class Views
{
  // ----- tabs -------------------------------------------------------------
  internal static IView simulatorTab(Model.AppModel model, FSharpFunc<Model.Msg, Unit> dispatch)
  {
    // Passing ValueNone as the comparer means no custom comparer is supplied for these properties,
    // so one value is reused for every property below.
    FSharpValueOption<FSharpFunc<Tuple<object, object>, bool>> noComparer = FSharpValueOption<FSharpFunc<Tuple<object, object>, bool>>.ValueNone;
    // Gathers the gift card's children first, because whether the tier hint appears depends on a
    // lookup. Close() is called only when the card is built, so all Adds must happen before that.
    ListCollector<IView> collector = new ListCollector<IView>();
    // Every label and tier lookup below reads the same engine config snapshot. This keeps the chat
    // button captions and the gift preview consistent with the rules currently loaded.
    ArenaConfig.Config cfg = model.Engine.Config;
    collector.Add(row(ListModule.OfArray(new IView[]
    {
      label("Presente de"),
      numberBox(model.SimCoins, 1, 1000000, 1, "sim-coins", new CoinsChangeHandler(dispatch)),
      label("moedas, repetições"),
      numberBox(model.SimRepeats, 1, 100, 1, "sim-repeats", new RepeatsChangeHandler(dispatch)),
      ViewBuilder.Create<Button>(ListModule.OfArray(new IAttr<Button>[]
      {
        AttrBuilder<Button>.CreateProperty<object>(ContentControl.ContentProperty, "Mandar presente", noComparer),
        AttrBuilder<Button>.CreateSubscription<RoutedEventArgs>(Button.ClickEvent, new SendGiftHandler(dispatch), null)
      }))
    })));
    // F# represents None as null for FSharpOption, so the null check below is the "no matching
    // tier" case. The preview uses the coin count entered in the box, not the coins times the
    // repetitions.
    FSharpOption<ArenaConfig.CoinTier> tier = ArenaConfig.tierFor(model.SimCoins, cfg.Tiers);
    // The power label comes from the matched tier's From value, not from the entered coin count.
    // So any amount inside one tier shows the same monster and power text.
    if (tier != null)
      collector.Add(hint($"cria 1 {Protocol.Wire.name<Protocol.Monster>(tier.Value.Monster)} {Protocol.PowerModule.label(ArenaConfig.powerOf(tier.Value.From))} por repetição (regras salvas)"));
    else
      collector.Add(hint("não cria monstro: vale menos que a primeira faixa (regras salvas)"));
    // The cards are stacked in a left-aligned panel capped at 820 wide, and wrapped in a
    // ScrollViewer so the tab can scroll when it is taller than the window.
    return ViewBuilder.Create<ScrollViewer>(ListModule.OfArray(new IAttr<ScrollViewer>[]
    {
      AttrBuilder<ScrollViewer>.CreateProperty<Thickness>(Layoutable.MarginProperty, new Thickness(0.0d, 12.0d, 0.0d, 0.0d), noComparer),
      AttrBuilder<ScrollViewer>.CreateContentSingle(ContentControl.ContentProperty, FSharpOption<IView>.Some(ViewBuilder.Create<StackPanel>(ListModule.OfArray(new IAttr<StackPanel>[]
      {
        AttrBuilder<StackPanel>.CreateProperty<double>(Layoutable.MaxWidthProperty, 820.0d, noComparer),
        AttrBuilder<StackPanel>.CreateProperty<HorizontalAlignment>(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left, noComparer),
        AttrBuilder<StackPanel>.CreateContentMultiple("Children",
          FSharpValueOption<FSharpFunc<StackPanel, object>>.NewValueSome(FSharpFunc<StackPanel, object>.FromConverter(panel => panel.Children)),
          FSharpValueOption<FSharpFunc<Tuple<StackPanel, object>, Unit>>.ValueNone,
          ListModule.OfArray(new IView[]
        {
          card("Simulador", ListModule.OfArray(new IView[]
          {
            hint("Eventos falsos de live, para testar sem estar ao vivo. Eles passam pelas mesmas regras de uma live de verdade."),
            row(ListModule.OfArray(new IView[]
            {
              label("Espectador"),
              ViewBuilder.Create<TextBox>(ListModule.OfArray(new IAttr<TextBox>[]
              {
                AttrBuilder<TextBox>.CreateProperty<string>(TextBox.TextProperty, model.Engine.Demo ? "teste" : model.SimUser, noComparer),
                AttrBuilder<TextBox>.CreateProperty<double>(Layoutable.WidthProperty, 200.0d, noComparer),
                AttrBuilder<TextBox>.CreateProperty<bool>(InputElement.IsEnabledProperty, !(model.Engine.Demo), noComparer),
                AttrBuilder<TextBox>.CreateSubscription<string>(TextBox.TextProperty, new SimUserChangedHandler(dispatch), null)
              }))
            }))
          })),
          card("Chat", ListModule.OfArray(new IView[]
          {
            row(ListModule.OfArray(new IView[]
            {
              ViewBuilder.Create<Button>(ListModule.OfArray(new IAttr<Button>[]
              {
                AttrBuilder<Button>.CreateProperty<object>(ContentControl.ContentProperty, "Digitar " + cfg.JoinBlue, noComparer),
                AttrBuilder<Button>.CreateSubscription<RoutedEventArgs>(Button.ClickEvent, new SimJoinBlueHandler(dispatch), null)
              })),
              ViewBuilder.Create<Button>(ListModule.OfArray(new IAttr<Button>[]
              {
                AttrBuilder<Button>.CreateProperty<object>(ContentControl.ContentProperty, "Digitar " + cfg.JoinRed, noComparer),
                AttrBuilder<Button>.CreateSubscription<RoutedEventArgs>(Button.ClickEvent, new SimJoinRedHandler(dispatch), null)
              }))
            }))
          })),
          card("Presente", collector.Close()),
          card("Likes", ListModule.OfArray(new IView[]
          {
            row(ListModule.OfArray(new IView[]
            {
              numberBox(model.SimLikes, 1, 1000, 15, "sim-likes", new LikesChangeHandler(dispatch)),
              label("likes"),
              ViewBuilder.Create<Button>(ListModule.OfArray(new IAttr<Button>[]
              {
                AttrBuilder<Button>.CreateProperty<object>(ContentControl.ContentProperty, "Mandar likes", noComparer),
                AttrBuilder<Button>.CreateSubscription<RoutedEventArgs>(Button.ClickEvent, new SendLikesHandler(dispatch), null)
              }))
            }))
          }))
        }))
      }))))
    }));
  }

  /// <summary>
  /// Adapts a nullable decimal from a numeric input into an int callback.
  /// </summary>
  [System.Serializable]
  internal sealed class NumberChangeHandler : FSharpFunc<decimal?, Unit>
  {
    /// <summary>
    /// The callback that receives the converted value. It is set once in the constructor.
    /// </summary>
    public FSharpFunc<int, Unit> onChange;
    [System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal NumberChangeHandler(FSharpFunc<int, Unit> onChange)
    { this.onChange = onChange; }
    /// <summary>
    /// A null value is dropped and onChange is not called. Otherwise the explicit decimal-to-int
    /// cast truncates toward zero, so 3.7 becomes 3, and a value outside the int range throws
    /// OverflowException.
    /// </summary>
    public override Unit Invoke(decimal? value)
    { if (value is not null) return onChange.Invoke((int)value.Value); else return null; }
  }

  /// <summary>
  /// Filters selection-changed items down to Protocol.Monster values.
  /// </summary>
  [System.Serializable]
  internal sealed class MonsterSelectionHandler : FSharpFunc<object, Unit>
  {
    /// <summary>
    /// Called only with a real Monster.
    /// </summary>
    public FSharpFunc<Protocol.Monster, Unit> onPick;
    [System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal MonsterSelectionHandler(FSharpFunc<Protocol.Monster, Unit> onPick)
    { this.onPick = onPick; }
    /// <summary>
    /// Any item that is not a Monster, including a null from a cleared selection, is ignored
    /// without calling onPick.
    /// </summary>
    public override Unit Invoke(object item)
    { if (item is Protocol.Monster monster) return onPick.Invoke(monster); else return null; }
  }

  /// <summary>
  /// Renders a monster as a plain TextBlock holding its wire name. It keeps no state, so the shared
  /// Instance can serve every item.
  /// </summary>
  [System.Serializable]
  internal sealed class MonsterView : FSharpFunc<Protocol.Monster, IView<TextBlock>>
  {
    [System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal MonsterView()
    { }
    public override IView<TextBlock> Invoke(Protocol.Monster monster)
    {
      // Uses the same Protocol.Wire.name that the gift hint uses, so list items and the hint show
      // identical monster names.
      string name = Protocol.Wire.name<Protocol.Monster>(monster);
      return ViewBuilder.Create<TextBlock>(ListModule.OfArray(new IAttr<TextBlock>[]
      {
        AttrBuilder<TextBlock>.CreateProperty<string>(TextBlock.TextProperty, name, FSharpValueOption<FSharpFunc<Tuple<object, object>, bool>>.ValueNone)
      }));
    }
    internal static readonly Views.MonsterView Instance = new Views.MonsterView();
  }

  /// <summary>
  /// Renders one engine log line as a DockPanel row: a fixed-width tag on the left and the message
  /// text in the rest.
  /// </summary>
  [System.Serializable]
  internal sealed class LineRowView : FSharpFunc<Engine.Line, IView<DockPanel>>
  {
    [System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal LineRowView()
    { }
    public override IView<DockPanel> Invoke(Engine.Line line)
    {
      // No custom comparer is supplied for these properties, matching the tab builder.
      FSharpValueOption<FSharpFunc<Tuple<object, object>, bool>> noComparer = FSharpValueOption<FSharpFunc<Tuple<object, object>, bool>>.ValueNone;
      // The tag TextBlock is docked left at 80 wide and coloured by Colors.ofKind, so lines of the
      // same Kind line up and share a colour. The text block has no Dock setting and wraps within
      // the remaining width.
      return ViewBuilder.Create<DockPanel>(ListModule.OfArray(new IAttr<DockPanel>[]
      {
        AttrBuilder<DockPanel>.CreateContentMultiple("Children",
          FSharpValueOption<FSharpFunc<DockPanel, object>>.NewValueSome(FSharpFunc<DockPanel, object>.FromConverter(panel => panel.Children)),
          FSharpValueOption<FSharpFunc<Tuple<DockPanel, object>, Unit>>.ValueNone,
          ListModule.OfArray(new IView[]
        {
          ViewBuilder.Create<TextBlock>(ListModule.OfArray(new IAttr<TextBlock>[]
          {
            AttrBuilder<TextBlock>.CreateProperty<Dock>(DockPanel.DockProperty, Dock.Left, noComparer),
            AttrBuilder<TextBlock>.CreateProperty<double>(Layoutable.WidthProperty, 80.0d, noComparer),
            AttrBuilder<TextBlock>.CreateProperty<string>(TextBlock.TextProperty,
              Engine.LineModule.tag(line.Kind), noComparer),
            AttrBuilder<TextBlock>.CreateProperty<IBrush>(TextElement.ForegroundProperty, Colors.ofKind(line.Kind), noComparer),
            AttrBuilder<TextBlock>.CreateProperty<double>(TextElement.FontSizeProperty, 12.0d, noComparer)
          })),
          ViewBuilder.Create<TextBlock>(ListModule.OfArray(new IAttr<TextBlock>[]
          {
            AttrBuilder<TextBlock>.CreateProperty<double>(TextElement.FontSizeProperty, 13.0d, noComparer),
            AttrBuilder<TextBlock>.CreateProperty<string>(TextBlock.TextProperty, line.Text, noComparer),
            AttrBuilder<TextBlock>.CreateProperty<TextWrapping>(TextBlock.TextWrappingProperty, TextWrapping.Wrap, noComparer)
          }))
        }))
      }));
    }
    /// <summary>
    /// One shared renderer, since Invoke depends only on its argument.
    /// </summary>
    internal static readonly Views.LineRowView Instance = new Views.LineRowView();
  }

  /// <summary>
  /// Formats a path for display by prefixing two spaces.
  /// </summary>
  [System.Serializable]
  internal sealed class PathFormatter : FSharpFunc<string, string>
  {
    [System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal PathFormatter()
    { }
    /// <summary>
    /// An empty string comes back as just the two spaces, and a null string also yields the two
    /// spaces, because C# concatenation treats null as empty.
    /// </summary>
    public override string Invoke(string path)
    { return "  " + path; }
    internal static readonly Views.PathFormatter Instance = new Views.PathFormatter();
  }

  /// <summary>
  /// Click handler that ignores the event args and always dispatches ToggleGame. The same message
  /// is sent whatever the game state, and the update logic decides what the toggle does.
  /// </summary>
  [System.Serializable]
  internal sealed class StartButtonHandler : FSharpFunc<Avalonia.Interactivity.RoutedEventArgs, Unit>
  {
    /// <summary>
    /// Dispatch function captured at construction and used on each click.
    /// </summary>
    public FSharpFunc<Model.Msg, Unit> dispatch;
    [System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal StartButtonHandler(FSharpFunc<Model.Msg, Unit> dispatch)
    { this.dispatch = dispatch; }
    public override Unit Invoke(Avalonia.Interactivity.RoutedEventArgs args)
    { return dispatch.Invoke(Model.Msg.ToggleGame); }
  }

  /// <summary>
  /// Click handler that sends Protocol.Command.Reset through the SendCommand message.
  /// </summary>
  [System.Serializable]
  internal sealed class ResetButtonHandler : FSharpFunc<Avalonia.Interactivity.RoutedEventArgs, Unit>
  {
    public FSharpFunc<Model.Msg, Unit> dispatch;
    [System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal ResetButtonHandler(FSharpFunc<Model.Msg, Unit> dispatch)
    { this.dispatch = dispatch; }
    /// <summary>
    /// The event args are unused, and every click dispatches the same Reset command.
    /// </summary>
    public override Unit Invoke(Avalonia.Interactivity.RoutedEventArgs args)
    { return dispatch.Invoke(Model.Msg.NewSendCommand(Protocol.Command.Reset)); }
  }

  /// <summary>
  /// Click handler that requests a status by sending Protocol.Command.Status through SendCommand.
  /// </summary>
  [System.Serializable]
  internal sealed class StatusButtonHandler : FSharpFunc<Avalonia.Interactivity.RoutedEventArgs, Unit>
  {
    public FSharpFunc<Model.Msg, Unit> dispatch;
    [System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal StatusButtonHandler(FSharpFunc<Model.Msg, Unit> dispatch)
    { this.dispatch = dispatch; }
    /// <summary>
    /// The event args are unused, and every click dispatches the same Status command.
    /// </summary>
    public override Unit Invoke(Avalonia.Interactivity.RoutedEventArgs args)
    { return dispatch.Invoke(Model.Msg.NewSendCommand(Protocol.Command.Status)); }
  }

  /// <summary>
  /// Forwards text-box changes as SetActivationCode messages.
  /// </summary>
  [System.Serializable]
  internal sealed class ActivationCodeHandler : FSharpFunc<string, Unit>
  {
    public FSharpFunc<Model.Msg, Unit> dispatch;
    [System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal ActivationCodeHandler(FSharpFunc<Model.Msg, Unit> dispatch)
    { this.dispatch = dispatch; }
    /// <summary>
    /// The string is passed on as received, with no trimming or checks. Each change, including an
    /// empty value, produces a message.
    /// </summary>
    public override Unit Invoke(string x)
    { return dispatch.Invoke(Model.Msg.NewSetActivationCode(x)); }
  }
}
