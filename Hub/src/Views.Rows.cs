/*
 * Builds Avalonia FuncUI views from C# for two kinds of row: an editable tier row and a read-only
 * gift search row. The tier row wires its number box, monster picker and remove button to message
 * handlers that carry dispatch and the tier. The private helpers wrap FuncUI's AttrBuilder and
 * ViewBuilder so attributes can be passed as params arrays and turned into the F# lists FuncUI
 * expects.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.FuncUI.Builder;
using Avalonia.FuncUI.Types;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using static Model;
using static Protocol;

public static partial class Views
{
    // ── Faixa do tier ──────────────────────────────────────────────────

    internal static IView tierRow(AppModel model, FSharpFunc<Msg, Unit> dispatch, TierRow tier)
    {
        // Derived from the tier's key, e.g. Key 3 gives "tier-3". The same string goes to the
        // number box, the monster picker and the remove-button subscription, so a row that starts
        // showing a different tier gets handlers bound to that tier.
        string key = $"tier-{tier.Key}";
        FSharpList<string> examples = tierExamples(model, tier);
        // An empty example list shows a placeholder sentence. Otherwise the names are comma-joined
        // after "ex.: ", e.g. ["Rose", "Lion"] gives "ex.: Rose, Lion".
        string examplesText = examples.IsEmpty
            ? "nenhum presente da lista nessa faixa"
            : "ex.: " + string.Join(", ", examples);
        // The power label is computed from tier.From, the tier's start, and not from the end text.
        // The examples text is trimmed with an ellipsis once it passes 300 units of width.
        return row(ListModule.OfArray(new IView[]
        {
            numberBox(tier.From, 1, 1000000, 1, key, new SetTierFromHandler(dispatch, tier)),
            View(
                Prop<TextBlock, string>(TextBlock.TextProperty, tierEnd(model, tier)),
                Prop<TextBlock, double>(Layoutable.WidthProperty, 120.0),
                Prop<TextBlock, VerticalAlignment>(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)),
            label("→"),
            monsterPicker(tier.Monster, key, new MonsterPickHandler(dispatch, tier)),
            View(
                Prop<TextBlock, string>(TextBlock.TextProperty, PowerModule.label(ArenaConfig.powerOf(tier.From))),
                Prop<TextBlock, FontWeight>(Avalonia.Controls.Documents.TextElement.FontWeightProperty, FontWeight.SemiBold),
                Foreground<TextBlock>("#F5C542"),
                Prop<TextBlock, double>(Layoutable.WidthProperty, 56.0),
                Prop<TextBlock, VerticalAlignment>(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)),
            View(
                Prop<Button, object>(ContentControl.ContentProperty, "Remover"),
                Prop<Button, VerticalAlignment>(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                AttrBuilder<Button>.CreateSubscription<RoutedEventArgs>(
                    Button.ClickEvent,
                    new RemoveClickHandler(dispatch, tier),
                    FSharpOption<Avalonia.FuncUI.DSL.SubPatchOptions>.Some(Avalonia.FuncUI.DSL.SubPatchOptions.NewOnChangeOf(key)))),
            View(
                Prop<TextBlock, string>(TextBlock.TextProperty, examplesText),
                Foreground<TextBlock>("#7C8592"),
                Prop<TextBlock, double>(Avalonia.Controls.Documents.TextElement.FontSizeProperty, 12.0),
                Prop<TextBlock, TextTrimming>(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
                Prop<TextBlock, double>(Layoutable.MaxWidthProperty, 300.0),
                Prop<TextBlock, VerticalAlignment>(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center))
        }));
    }

    // ── Busca do catálogo ──────────────────────────────────────────────

    internal static IView searchRow(AppModel model, Live.GiftInfo gift)
    {
        // "44,*,Auto" gives the icon a fixed 44-unit column, lets the name column take the
        // remaining width and sizes the monster column to its text. The monster is looked up
        // against the draft's tiers, so it follows tier edits as they are made.
        return View(
            ColumnDefinitions<Grid>("44,*,Auto"),
            Children<Grid>(
                View(
                    Prop<Border, int>(Grid.ColumnProperty, 0),
                    Child<Border>(giftIcon(model, gift.Id))),
                View(
                    Prop<StackPanel, int>(Grid.ColumnProperty, 1),
                    Prop<StackPanel, VerticalAlignment>(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    Children<StackPanel>(
                        View(Prop<TextBlock, string>(TextBlock.TextProperty, gift.Name)),
                        hint($"id {gift.Id} · {price(gift)}"))),
                View(
                    Prop<TextBlock, int>(Grid.ColumnProperty, 2),
                    Prop<TextBlock, string>(TextBlock.TextProperty, "→ " + GiftCatalog.monsterFor(DraftModule.tiers(model.Draft), gift)),
                    Prop<TextBlock, VerticalAlignment>(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center))));
    }

    /// <summary>
    /// Turns the params array into the F# list that ViewBuilder.Create takes; T is the control type
    /// being built.
    /// </summary>
    private static IView<T> View<T>(params IAttr<T>[] attrs) =>
        Avalonia.FuncUI.DSL.ViewBuilder.Create<T>(ListModule.OfArray(attrs));

    /// <summary>
    /// Passes ValueNone for the comparer, so FuncUI's default equality decides whether the value is
    /// applied again on a patch.
    /// </summary>
    private static IAttr<T> Prop<T, V>(AvaloniaProperty<V> property, V value) =>
        AttrBuilder<T>.CreateProperty<V>(property, value, FSharpValueOption<FSharpFunc<Tuple<object, object>, bool>>.ValueNone);

    /// <summary>
    /// Color.Parse throws on a string it cannot read, so only valid colour strings should be passed
    /// here.
    /// </summary>
    private static IAttr<T> Foreground<T>(string color) =>
        Prop<T, IBrush>(Avalonia.Controls.Documents.TextElement.ForegroundProperty, new ImmutableSolidColorBrush(Color.Parse(color)));

    /// <summary>
    /// Grid's column definitions are set through a named attribute with a custom setter instead of
    /// an AvaloniaProperty; the setter parses the string and assigns it. No getter is given.
    /// </summary>
    private static IAttr<T> ColumnDefinitions<T>(string definitions) where T : Grid =>
        AttrBuilder<T>.CreateProperty<string>("ColumnDefinitions", definitions, FSharpValueOption<FSharpFunc<T, string>>.ValueNone,
            FSharpValueOption<FSharpFunc<Tuple<T, string>, Unit>>.NewValueSome(FuncConvert.FromAction<Tuple<T, string>>(p => p.Item1.ColumnDefinitions = Avalonia.Controls.ColumnDefinitions.Parse(p.Item2))),
            FSharpValueOption<FSharpFunc<Tuple<object, object>, bool>>.ValueNone);

    /// <summary>
    /// Fills the Decorator's single Child slot with the given view.
    /// </summary>
    private static IAttr<T> Child<T>(IView view) where T : Decorator =>
        AttrBuilder<T>.CreateContentSingle(Decorator.ChildProperty, FSharpOption<IView>.Some(view));

    /// <summary>
    /// FuncUI reaches the panel's Children collection through the getter; no setter is supplied, so
    /// the collection itself is never reassigned.
    /// </summary>
    private static IAttr<T> Children<T>(params IView[] views) where T : Panel =>
        AttrBuilder<T>.CreateContentMultiple(
            "Children",
            FSharpValueOption<FSharpFunc<T, object>>.NewValueSome(FuncConvert.FromFunc<T, object>(panel => panel.Children)),
            FSharpValueOption<FSharpFunc<Tuple<T, object>, Unit>>.ValueNone,
            ListModule.OfArray(views));
}
