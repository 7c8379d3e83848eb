/*
 * Builds the hub's window as a FuncUI view tree computed from the AppModel. view docks the header
 * on top and the licence line at the bottom, and fills the space between with a TabControl of five
 * tabs, each rendered from part of the model. The builders only read the model. User actions reach
 * the update loop through the dispatch function, wrapped in handler objects that are passed to
 * event subscriptions. The rules and teams tabs share saveRow, so both offer the same Save and
 * Discard handlers over one draft. The small helpers at the end are the building blocks every tab
 * reuses.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.FuncUI.Builder;
using Avalonia.FuncUI.Types;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using static Model;
using static Protocol;

public static partial class Views
{
    /// The window: the header on top, the licence line at the bottom and the tabs between them.
    internal static IView view(AppModel model, FSharpFunc<Msg, Unit> dispatch) =>
        View(Children<DockPanel>(
            header(model),
            View(
                Prop<Border, Dock>(DockPanel.DockProperty, Dock.Bottom),
                Prop<Border, Thickness>(Decorator.PaddingProperty, new Thickness(16, 6)),
                Child<Border>(licenseInfo(model))),
            View(
                Prop<TabControl, Thickness>(Layoutable.MarginProperty, new Thickness(16, 0)),
                AttrBuilder<TabControl>.CreateContentMultiple(
                    "Items",
                    FSharpValueOption<FSharpFunc<TabControl, object>>.NewValueSome(FuncConvert.FromFunc<TabControl, object>(tabs => tabs.Items)),
                    FSharpValueOption<FSharpFunc<Tuple<TabControl, object>, Unit>>.ValueNone,
                    ListModule.OfArray(new IView[]
                    {
                        tab("Live", liveTab(model, dispatch)),
                        tab("Regras", rulesTab(model, dispatch)),
                        tab("Presentes", giftsTab(model, dispatch)),
                        tab("Times", page(teamEditor(model, dispatch, Team.Blue), teamEditor(model, dispatch, Team.Red), saveRow(model, dispatch))),
                        tab("Simulador", simulatorTab(model, dispatch))
                    })))));

    /// The coin tiers, the likes rule and the towers' hit points, with Save and Discard.
    static IView rulesTab(AppModel model, FSharpFunc<Msg, Unit> dispatch)
    {
        // Every value on this tab is read from model.Draft, the edits not yet saved, so a change
        // shows here before Save is pressed.
        var draft = model.Draft;
        // One row per tier in draft order, then the add button, so the button always sits under
        // the last tier.
        var tiers = new List<IView>();
        foreach (var tier in draft.Tiers) tiers.Add(tierRow(model, dispatch, tier));
        tiers.Add(button("Adicionar faixa", new AddTierClickHandler(dispatch), false));

        // The checkbox subscribes to Click, not to IsChecked changes. Only a user's click
        // dispatches; setting IsChecked from draft.LikesOn on each render raises nothing.
        var likesRow = new List<IView>
        {
            View(
                Prop<CheckBox, object>(ContentControl.ContentProperty, "Likes criam monstros"),
                Prop<CheckBox, bool?>(ToggleButton.IsCheckedProperty, draft.LikesOn),
                AttrBuilder<CheckBox>.CreateSubscription<RoutedEventArgs>(Button.ClickEvent, new LikesOnChangedHandler(dispatch), null))
        };
        // The count box and monster picker exist only while likes are on. With likes off, the row
        // holds just the checkbox.
        if (draft.LikesOn)
        {
            likesRow.Add(label("a cada"));
            likesRow.Add(numberBox(draft.LikesEvery, 1, 1000000, 10, "likes-every", new LikesCountHandler(dispatch)));
            likesRow.Add(label("likes de um espectador →"));
            likesRow.Add(monsterPicker(draft.LikesMonster, "likes-monster", new LikesMonsterChangedHandler(dispatch)));
        }
        // The likes card starts with this single row and gains the hint below only in the case
        // tested next.
        var likes = new List<IView> { row(ListModule.OfSeq(likesRow)) };
        // A monster that a coin tier spawns too comes from likes with the power of its lowest tier.
        var same = ListModule.Filter(new CoinTierMatcher(draft), DraftModule.tiers(draft));
        // same holds the tiers that CoinTierMatcher accepts. The hint needs likes on and at least
        // one such tier, and the emptiness check also matters because ListModule.Min throws on an
        // empty list.
        if (draft.LikesOn && !same.IsEmpty)
        {
            // The lowest From among the matching tiers picks the power shown. For example, with
            // two such tiers starting at 10 and 100 coins, from is 10, and the hint shows
            // PowerModule.label of the power ArenaConfig.powerOf gives for 10.
            var from = ListModule.Min(ListModule.Map(FuncConvert.FromFunc<ArenaConfig.CoinTier, int>(t => t.From), same));
            likes.Add(hint($"{Wire.name(draft.LikesMonster)} também sai por presente: o dos likes vem com a força da menor faixa dele ({PowerModule.label(ArenaConfig.powerOf(from))})"));
        }

        // Cards go top to bottom: tiers, likes, towers, then the save row. card takes an F# list,
        // so the C# lists are converted with ListModule.OfSeq. The tower hint is recomputed from
        // draft.TowerHp on each render.
        return page(
            card("Faixas de moedas", ListModule.OfSeq(tiers)),
            card("Likes", ListModule.OfSeq(likes)),
            card("Torres", ListModule.Singleton(row(ListModule.OfArray(new IView[]
            {
                label("Vida das torres"),
                numberBox(draft.TowerHp, TowerHpModule.min, TowerHpModule.max, 1000, "tower-hp", new TowerHpChangedHandler(dispatch)),
                hint($"um zumbi sozinho derruba uma torre em {zombieTime(draft.TowerHp)}")
            })))),
            saveRow(model, dispatch));
    }

    /// The room's gift list, the search box and the gifts that match.
    static IView giftsTab(AppModel model, FSharpFunc<Msg, Unit> dispatch)
    {
        // The list bar comes first, then the search box. The box's Text is bound to
        // model.GiftSearch and each edit dispatches through GiftSearchChangedHandler, so the
        // result rows below are rebuilt from the model on the next render rather than kept by the
        // box.
        var items = new List<IView>
        {
            giftListBar(model, dispatch),
            View(
                Prop<TextBox, string>(TextBox.TextProperty, model.GiftSearch),
                Prop<TextBox, string>(TextBox.WatermarkProperty, "buscar presente pelo nome ou id"),
                Prop<TextBox, double>(Layoutable.WidthProperty, 320.0),
                Prop<TextBox, HorizontalAlignment>(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                Prop<TextBox, Thickness>(Layoutable.MarginProperty, new Thickness(0, 12, 0, 8)),
                AttrBuilder<TextBox>.CreateSubscription<string>(TextBox.TextProperty, new GiftSearchChangedHandler(dispatch), null))
        };
        // One row per gift that searchResults returns, in the order it returns them.
        foreach (var gift in searchResults(model)) items.Add(searchRow(model, gift));
        // page takes a params array, hence ToArray.
        return page(items.ToArray());
    }

    /// Save and Discard of the draft, with the reason the last save or import failed.
    static IView saveRow(AppModel model, FSharpFunc<Msg, Unit> dispatch)
    {
        // Save is the accent-styled button and Discard the plain one. Both tabs that call this get
        // the same pair.
        var items = new List<IView>
        {
            button("Salvar", new SaveClickHandler(dispatch), true),
            button("Descartar mudanças", new DiscardDraftHandler(dispatch), false)
        };
        // model.Saved is an F# option, and None is null, so the message is added only when there
        // is a reason to show. It wraps within 560 and is centred vertically against the buttons.
        if (model.Saved != null)
            items.Add(View(
                Prop<TextBlock, string>(TextBlock.TextProperty, model.Saved.Value),
                Foreground<TextBlock>("#FF8A65"),
                Prop<TextBlock, TextWrapping>(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                Prop<TextBlock, double>(Layoutable.MaxWidthProperty, 560.0),
                Prop<TextBlock, VerticalAlignment>(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));
        // The buttons and the message stand side by side, spaced 10 apart by row.
        return row(ListModule.OfSeq(items));
    }

    /// <summary>
    /// A TabItem with a plain text header and the given view as its only content.
    /// </summary>
    static IView tab(string header, IView content) =>
        View(
            Prop<TabItem, object>(HeaderedContentControl.HeaderProperty, header),
            AttrBuilder<TabItem>.CreateContentSingle(ContentControl.ContentProperty, FSharpOption<IView>.Some(content)));

    /// A tab's page: its items one under the other, scrolling.
    static IView page(params IView[] items) =>
        View(
            Prop<ScrollViewer, Thickness>(Layoutable.MarginProperty, new Thickness(0, 12, 0, 0)),
            AttrBuilder<ScrollViewer>.CreateContentSingle(ContentControl.ContentProperty, FSharpOption<IView>.Some(
                View(
                    Prop<StackPanel, double>(StackPanel.SpacingProperty, 4.0),
                    Prop<StackPanel, Thickness>(Layoutable.MarginProperty, new Thickness(0, 0, 16, 0)),
                    Children<StackPanel>(items)))));

    /// <summary>
    /// The accent flag is the only difference in look. True adds the "accent" style class; false
    /// adds no class at all.
    /// </summary>
    static IView button(string text, FSharpFunc<RoutedEventArgs, Unit> onClick, bool accent) =>
        View(
            Prop<Button, object>(ContentControl.ContentProperty, text),
            classesAttr<Button>(accent ? ListModule.Singleton("accent") : FSharpList<string>.Empty),
            AttrBuilder<Button>.CreateSubscription<RoutedEventArgs>(Button.ClickEvent, onClick, null));

    /// Coin values above the tier's own lower bound.
    internal sealed class AboveTierFilter : FSharpFunc<int, bool>
    {
        /// <summary>
        /// The tier whose From is the bound. Invoke reads the field on every call, so assigning it
        /// later changes the results that follow.
        /// </summary>
        public TierRow tier;
        internal AboveTierFilter(TierRow tier) { this.tier = tier; }
        /// <summary>
        /// The comparison is strict. With From at 100, a value of 100 gives false and 101 gives
        /// true.
        /// </summary>
        public override bool Invoke(int coins) => coins > tier.From;
    }

    // ----- the small pieces the screens are made of ------------------------

    /// Views side by side, vertically centred.
    internal static IView row(FSharpList<IView> items) =>
        View(
            Prop<StackPanel, Orientation>(StackPanel.OrientationProperty, Orientation.Horizontal),
            Prop<StackPanel, double>(StackPanel.SpacingProperty, 10.0),
            panelChildren<StackPanel>(items));

    /// <summary>
    /// Plain text, centred vertically so it lines up with the taller controls beside it in a row.
    /// </summary>
    internal static IView label(string text) =>
        View(
            Prop<TextBlock, string>(TextBlock.TextProperty, text),
            Prop<TextBlock, VerticalAlignment>(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

    /// The title that starts a row, 44 wide so the notices under the row line up at 54.
    internal static IView rowTitle(string text) =>
        View(
            Prop<TextBlock, string>(TextBlock.TextProperty, text),
            Prop<TextBlock, FontWeight>(TextElement.FontWeightProperty, FontWeight.SemiBold),
            Prop<TextBlock, double>(Layoutable.WidthProperty, 44.0),
            Prop<TextBlock, VerticalAlignment>(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

    /// A rounded tag in a colour: its text and its outline.
    internal static IView chip(string color, string text) =>
        View(
            Prop<Border, IBrush>(Border.BorderBrushProperty, Avalonia.Media.Brush.Parse(color)),
            Prop<Border, Thickness>(Border.BorderThicknessProperty, new Thickness(1)),
            Prop<Border, CornerRadius>(Border.CornerRadiusProperty, new CornerRadius(12)),
            Prop<Border, Thickness>(Decorator.PaddingProperty, new Thickness(10, 3)),
            Prop<Border, VerticalAlignment>(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            Child<Border>(View(
                Prop<TextBlock, string>(TextBlock.TextProperty, text),
                Foreground<TextBlock>(color),
                Prop<TextBlock, double>(TextElement.FontSizeProperty, 12.0))));

    /// A small grey note.
    internal static IView hint(string text) =>
        View(
            Prop<TextBlock, string>(TextBlock.TextProperty, text),
            Foreground<TextBlock>("#7C8592"),
            Prop<TextBlock, double>(TextElement.FontSizeProperty, 12.0),
            Prop<TextBlock, TextWrapping>(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            Prop<TextBlock, VerticalAlignment>(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

    /// A titled box on a darker ground holding its views one under the other.
    internal static IView card(string title, FSharpList<IView> items) =>
        View(
            Avalonia.FuncUI.DSL.Border.background<Border>("#1E2128"),
            Prop<Border, CornerRadius>(Border.CornerRadiusProperty, new CornerRadius(8)),
            Prop<Border, Thickness>(Decorator.PaddingProperty, new Thickness(14)),
            Prop<Border, Thickness>(Layoutable.MarginProperty, new Thickness(0, 0, 0, 8)),
            Child<Border>(View(
                Prop<StackPanel, double>(StackPanel.SpacingProperty, 8.0),
                panelChildren<StackPanel>(FSharpList<IView>.Cons(
                    View(
                        Prop<TextBlock, string>(TextBlock.TextProperty, title),
                        Prop<TextBlock, FontWeight>(TextElement.FontWeightProperty, FontWeight.SemiBold),
                        Prop<TextBlock, double>(TextElement.FontSizeProperty, 15.0)),
                    items)))));

    /// A wrapped line of information in a colour, lined up under the row titles.
    internal static IView notice(string color, string text) =>
        View(
            Prop<TextBlock, string>(TextBlock.TextProperty, text),
            Foreground<TextBlock>(color),
            Prop<TextBlock, double>(TextElement.FontSizeProperty, 12.0),
            Prop<TextBlock, TextWrapping>(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            Prop<TextBlock, Thickness>(Layoutable.MarginProperty, new Thickness(54, 0, 0, 0)));

    /// The gift's icon once loaded, else a blank square of the same size.
    internal static IView giftIcon(AppModel model, string giftId) =>
        MapModule.TryFind(giftId, model.Icons) is FSharpOption<Bitmap> icon
            ? View(
                Prop<Image, IImage>(Image.SourceProperty, icon.Value),
                Prop<Image, double>(Layoutable.WidthProperty, 40.0),
                Prop<Image, double>(Layoutable.HeightProperty, 40.0))
            : View(
                Prop<Border, double>(Layoutable.WidthProperty, 40.0),
                Prop<Border, double>(Layoutable.HeightProperty, 40.0));
}
