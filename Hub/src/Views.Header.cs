/*
 * Builds the app header and a few small input widgets as Avalonia.FuncUI view trees written in C#.
 * Each view is a list of attributes made with AttrBuilder, and NoComparer.ValueNone passes no
 * custom equality check for a property. The input widgets report changes through subscriptions
 * keyed by a caller-supplied string, so FuncUI patches the handler when that key changes. The
 * header turns Model.AppModel state into text and colour: status chips, the team summaries and a
 * licence line. panelChildren gives FuncUI a way to reach a panel's Children list so several child
 * views can be placed in it.
 */
using System;
using System.Collections;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.FuncUI;
using Avalonia.FuncUI.Builder;
using Avalonia.FuncUI.Types;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using static Protocol;
using NoComparer = Microsoft.FSharp.Core.FSharpValueOption<Microsoft.FSharp.Core.FSharpFunc<System.Tuple<object, object>, bool>>;

public static partial class Views
{
    /// A whole-number box that reports each change of its value.
    internal static IView numberBox(int value, int minimum, int maximum, int step, string key, FSharpFunc<int, Unit> onChange) =>
        Avalonia.FuncUI.DSL.ViewBuilder.Create<NumericUpDown>(ListModule.OfArray(new IAttr<NumericUpDown>[]
        {
            AttrBuilder<NumericUpDown>.CreateProperty<decimal?>(NumericUpDown.ValueProperty, value, NoComparer.ValueNone),
            AttrBuilder<NumericUpDown>.CreateProperty<decimal>(NumericUpDown.MinimumProperty, minimum, NoComparer.ValueNone),
            AttrBuilder<NumericUpDown>.CreateProperty<decimal>(NumericUpDown.MaximumProperty, maximum, NoComparer.ValueNone),
            AttrBuilder<NumericUpDown>.CreateProperty<decimal>(NumericUpDown.IncrementProperty, step, NoComparer.ValueNone),
            AttrBuilder<NumericUpDown>.CreateProperty<string>(NumericUpDown.FormatStringProperty, "0", NoComparer.ValueNone),
            AttrBuilder<NumericUpDown>.CreateProperty<double>(Layoutable.WidthProperty, 130.0, NoComparer.ValueNone),
            AttrBuilder<NumericUpDown>.CreateSubscription<decimal?>(
                NumericUpDown.ValueProperty,
                new NumberChangeHandler(onChange),
                FSharpOption<Avalonia.FuncUI.DSL.SubPatchOptions>.Some(Avalonia.FuncUI.DSL.SubPatchOptions.NewOnChangeOf(key)))
        }));

    /// A combo box over every monster.
    internal static IView monsterPicker(Monster selected, string key, FSharpFunc<Monster, Unit> onPick) =>
        Avalonia.FuncUI.DSL.ViewBuilder.Create<ComboBox>(ListModule.OfArray(new IAttr<ComboBox>[]
        {
            AttrBuilder<ComboBox>.CreateProperty<IEnumerable>(ItemsControl.ItemsSourceProperty, Wire.cases<Monster>(), NoComparer.ValueNone),
            AttrBuilder<ComboBox>.CreateProperty<object>(SelectingItemsControl.SelectedItemProperty, selected, NoComparer.ValueNone),
            AttrBuilder<ComboBox>.CreateProperty<double>(Layoutable.WidthProperty, 150.0, NoComparer.ValueNone),
            AttrBuilder<ComboBox>.CreateProperty<Avalonia.Controls.Templates.IDataTemplate>(
                ItemsControl.ItemTemplateProperty,
                DataTemplateView<Monster>.create<IView<TextBlock>, object>(MonsterView.Instance),
                NoComparer.ValueNone),
            AttrBuilder<ComboBox>.CreateSubscription<object>(
                SelectingItemsControl.SelectedItemProperty,
                new MonsterSelectionHandler(onPick),
                FSharpOption<Avalonia.FuncUI.DSL.SubPatchOptions>.Some(Avalonia.FuncUI.DSL.SubPatchOptions.NewOnChangeOf(key)))
        }));

    /// The price of a gift in coins, and the combo gift's flag.
    internal static string price(Live.GiftInfo gift)
    {
        // One coin takes the singular word and any other count the plural, so 1 gives "1 moeda", 5
        // gives "5 moedas" and 0 gives "0 moedas".
        var coins = gift.Coins == 1 ? "1 moeda" : $"{gift.Coins} moedas";
        // Only Type 1 adds the combo suffix, so 10 coins of type 1 gives "10 moedas · combo";
        // every other type returns just the coin text.
        return gift.Type == 1 ? coins + " · combo" : coins;
    }

    /// The license's state as one line of text in its colour.
    internal static IView licenseInfo(Model.AppModel model)
    {
        // Every branch of the switch sets both text and color, so both are assigned before the
        // TextBlock below uses them.
        string text, color;
        // The guarded Checked case with a Blocked status comes before the plain Checked case, and
        // the cast to Allowed in that later case relies on this order.
        switch (model.License)
        {
            case LicenseOnline.Access.Unlicensed unlicensed:
                // A Missing problem reads as "not activated"; any other problem reads as "no valid
                // licence". Both use the orange warning colour.
                text = unlicensed.Item is License.Problem.Missing ? "programa não ativado" : "sem licença válida";
                color = "#FF8A65";
                break;
            case LicenseOnline.Access.Pending pending:
                // Pending shows the user handle on the first line and "checking..." on the second,
                // in grey.
                text = $"licença: @{pending.Item.User}\nconferindo...";
                color = "#7C8592";
                break;
            // Item1 carries the licence (its User is read below) and Item2 carries the checked
            // status.
            case LicenseOnline.Access.Checked verified when verified.Item2 is LicenseOnline.Status.Blocked blocked:
                // An expired block shows its expiry date as day/month/year with the invariant
                // culture. Revoked, Unchecked and Stale get their own wording, and any other block
                // falls back to the generic text.
                text = blocked.Item switch
                {
                    LicenseOnline.Block.Expired expired =>
                        "licença vencida em " + expired.expires.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                    { IsRevoked: true } => "licença cancelada",
                    { IsUnchecked: true } or { IsStale: true } => "licença sem conferir",
                    _ => "sem licença válida"
                };
                // Every blocked case shares the orange warning colour used for an unlicensed
                // program.
                color = "#FF8A65";
                break;
            case LicenseOnline.Access.Checked verified:
                // When the grant was confirmed from the Offline source, a third line noting that
                // there is no internet is added.
                var grant = ((LicenseOnline.Status.Allowed)verified.Item2).Item;
                var suffix = grant.Source is LicenseOnline.Source.Offline ? "\n(sem internet)" : "";
                // The result has two or three lines: the @user handle, "até" plus the grant's
                // expiry date, and the optional offline note.
                text = $"licença: @{verified.Item1.User}\naté {grant.Expires.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}{suffix}";
                color = "#7C8592";
                break;
            // Any other Access value, null included, is treated as a development build and shown
            // in grey.
            default:
                text = "versão de desenvolvimento";
                color = "#7C8592";
                break;
        }

        // The line docks to the bottom of its DockPanel and wraps, so the multi-line texts above
        // stay readable. The hex colour string is parsed into a brush here.
        return Avalonia.FuncUI.DSL.ViewBuilder.Create<TextBlock>(ListModule.OfArray(new IAttr<TextBlock>[]
        {
            AttrBuilder<TextBlock>.CreateProperty<Dock>(DockPanel.DockProperty, Dock.Bottom, NoComparer.ValueNone),
            AttrBuilder<TextBlock>.CreateProperty<string>(TextBlock.TextProperty, text, NoComparer.ValueNone),
            AttrBuilder<TextBlock>.CreateProperty<IBrush>(TextElement.ForegroundProperty, new ImmutableSolidColorBrush(Color.Parse(color)), NoComparer.ValueNone),
            AttrBuilder<TextBlock>.CreateProperty<double>(TextElement.FontSizeProperty, 12.0, NoComparer.ValueNone),
            AttrBuilder<TextBlock>.CreateProperty<TextWrapping>(TextBlock.TextWrappingProperty, TextWrapping.Wrap, NoComparer.ValueNone)
        }));
    }

    /// The header: the title, the live and game status, and each team's members.
    internal static IView header(Model.AppModel model)
    {
        // The first matching live state wins: connecting, online, lost, failed. Anything else
        // gives the grey "no live" chip. The connecting and online chips name the handle in
        // model.Engine.Source.
        IView live;
        if (model.Live.IsConnecting)
            live = chip("#F5C542", "conectando em @" + model.Engine.Source + "...");
        else if (model.Live.IsOnline)
            live = chip("#57D18A", "ao vivo: @" + model.Engine.Source);
        else if (model.Live.IsLost)
            live = chip("#FF8A65", "a live caiu ou terminou");
        else if (model.Live.IsFailed)
            live = chip("#FF5A5F", "não conectou na live");
        else
            live = chip("#6B7280", "sem live");

        IView game;
        // A server error outranks everything, so ServerError set with GameClients at 2 still shows
        // "game port busy". Next, any nonzero client count shows connected. Closed and closing
        // come after that, and the fallback is waiting for the game.
        if (model.ServerError != null)
            game = chip("#FF5A5F", "porta do jogo ocupada");
        else if (model.GameClients != 0)
            game = chip("#57D18A", "jogo conectado");
        else if (model.Game.IsClosed)
            game = chip("#6B7280", "jogo fechado");
        else if (model.Game.IsClosing)
            game = chip("#F5C542", "fechando o jogo...");
        else
            game = chip("#F5C542", "esperando o jogo conectar");

        // The rules give each team's member text and the config gives the team names, both used in
        // the two team chips.
        var rules = model.Engine.Rules;
        var teams = model.Engine.Config.Teams;

        // The title docks left, so it keeps its own width on the left of the row.
        var title = Avalonia.FuncUI.DSL.ViewBuilder.Create<TextBlock>(ListModule.OfArray(new IAttr<TextBlock>[]
        {
            AttrBuilder<TextBlock>.CreateProperty<Dock>(DockPanel.DockProperty, Dock.Left, NoComparer.ValueNone),
            AttrBuilder<TextBlock>.CreateProperty<string>(TextBlock.TextProperty, "Arena Tower Defense", NoComparer.ValueNone),
            AttrBuilder<TextBlock>.CreateProperty<double>(TextElement.FontSizeProperty, 22.0, NoComparer.ValueNone),
            AttrBuilder<TextBlock>.CreateProperty<FontWeight>(TextElement.FontWeightProperty, FontWeight.Bold, NoComparer.ValueNone),
            AttrBuilder<TextBlock>.CreateProperty<VerticalAlignment>(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, NoComparer.ValueNone)
        }));

        // The chips sit in a horizontal row eight units apart, aligned right: live, game, then
        // blue and red. Each team chip shows the team name followed by ArenaRules.members for that
        // team.
        var status = Avalonia.FuncUI.DSL.ViewBuilder.Create<StackPanel>(ListModule.OfArray(new IAttr<StackPanel>[]
        {
            AttrBuilder<StackPanel>.CreateProperty<Orientation>(StackPanel.OrientationProperty, Orientation.Horizontal, NoComparer.ValueNone),
            AttrBuilder<StackPanel>.CreateProperty<HorizontalAlignment>(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right, NoComparer.ValueNone),
            AttrBuilder<StackPanel>.CreateProperty<double>(StackPanel.SpacingProperty, 8.0, NoComparer.ValueNone),
            panelChildren<StackPanel>(ListModule.OfArray(new IView[]
            {
                live,
                game,
                chip("#4F8BFF", $"{TeamNameModule.value(teams.Blue.Name)} {ArenaRules.members(Team.Blue, rules)}"),
                chip("#FF5A5F", $"{TeamNameModule.value(teams.Red.Name)} {ArenaRules.members(Team.Red, rules)}")
            }))
        }));

        // The title docks left and status, as the last child of the DockPanel, fills the space
        // that is left, inside which it aligns right.
        var row = Avalonia.FuncUI.DSL.ViewBuilder.Create<DockPanel>(ListModule.OfArray(new IAttr<DockPanel>[]
        {
            panelChildren<DockPanel>(ListModule.OfArray(new IView[] { title, status }))
        }));

        // The Border docks to the top of its parent DockPanel and pads the row by 16 horizontally
        // and 12 vertically.
        return Avalonia.FuncUI.DSL.ViewBuilder.Create<Border>(ListModule.OfArray(new IAttr<Border>[]
        {
            AttrBuilder<Border>.CreateProperty<Dock>(DockPanel.DockProperty, Dock.Top, NoComparer.ValueNone),
            AttrBuilder<Border>.CreateProperty<Thickness>(Decorator.PaddingProperty, new Thickness(16.0, 12.0), NoComparer.ValueNone),
            AttrBuilder<Border>.CreateContentSingle(Decorator.ChildProperty, FSharpOption<IView>.Some(row))
        }));
    }

    /// The children of a panel.
    static IAttr<T> panelChildren<T>(FSharpList<IView> views) where T : Panel =>
        AttrBuilder<T>.CreateContentMultiple(
            "Children",
            FSharpValueOption<FSharpFunc<T, object>>.NewValueSome(FSharpFunc<T, object>.FromConverter(panel => panel.Children)),
            FSharpValueOption<FSharpFunc<Tuple<T, object>, Unit>>.ValueNone,
            views);
}
