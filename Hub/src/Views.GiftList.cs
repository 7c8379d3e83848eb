/*
 * Builds the gift-list section of the hub view and turns a hit-point count into a short time
 * label. giftListBar only reads the app model. A pending GiftFetch relabels and disables the
 * refresh button, and an optional GiftNotice adds an Ok or error line below the button row. Clicks
 * go back through the dispatch function passed in, so the update loop, not this view, starts the
 * fetch. zombieTime scales hp against the standard tower HP, then writes whole seconds below 90 s
 * and half-minutes above.
 */
using System;
using System.Globalization;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using Avalonia.FuncUI.Builder;
using Avalonia.FuncUI.Types;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Interactivity;
using static Model;
using ViewBuilder = Avalonia.FuncUI.DSL.ViewBuilder;
using NoComparer = Microsoft.FSharp.Core.FSharpValueOption<Microsoft.FSharp.Core.FSharpFunc<System.Tuple<object, object>, bool>>;

public static partial class Views
{
    /// <summary>
    /// Children are collected in display order: the button row first, then at most one notice line.
    /// The collector is closed into the panel's child list at the end.
    /// </summary>
    [CompilationArgumentCounts(new int[] { 1, 1 })]
    internal static IView giftListBar(AppModel model, FSharpFunc<Msg, Unit> dispatch)
    {
        ListCollector<IView> children = new ListCollector<IView>();
        // A pending fetch is any non-null GiftFetch; it drives both the button label and its
        // enabled state.
        bool isLoading = model.GiftFetch != null;
        string text = isLoading ? "Buscando a lista..." : "Atualizar lista de presentes";
        // The button is enabled only when no fetch is pending and model.Relay is null, so a click
        // cannot start a second request while one is running.
        IView element = ViewBuilder.Create<Button>(ListModule.OfArray(new IAttr<Button>[]
        {
            AttrBuilder<Button>.CreateProperty<string>(ContentControl.ContentProperty, text, NoComparer.ValueNone),
            AttrBuilder<Button>.CreateProperty<bool>(InputElement.IsEnabledProperty, !isLoading && model.Relay == null, NoComparer.ValueNone),
            AttrBuilder<Button>.CreateSubscription<RoutedEventArgs>(Button.ClickEvent, new FetchGiftsClickHandler(dispatch), null)
        }));
        // row places the button beside the catalog summary of model.Engine.Gifts. That text wraps
        // within 560 units, so a long summary grows downward rather than widening the bar.
        children.Add(row(ListModule.OfArray(new IView[]
        {
            element,
            ViewBuilder.Create<TextBlock>(
            ListModule.OfArray(new IAttr<TextBlock>[]
            {
                    AttrBuilder<TextBlock>.CreateProperty<string>(TextBlock.TextProperty, GiftCatalog.summary(model.Engine.Gifts), NoComparer.ValueNone),
                    Avalonia.FuncUI.DSL.TextElement.__n1571bc6132b10dfafb4f0dae<TextBlock>("#7C8592"),
                    AttrBuilder<TextBlock>.CreateProperty<double>(Avalonia.Controls.Documents.TextElement.FontSizeProperty, 12.0, NoComparer.ValueNone),
                    AttrBuilder<TextBlock>.CreateProperty<TextWrapping>(TextBlock.TextWrappingProperty, TextWrapping.Wrap, NoComparer.ValueNone),
                    AttrBuilder<TextBlock>.CreateProperty<double>(Layoutable.MaxWidthProperty, 560.0, NoComparer.ValueNone),
                    AttrBuilder<TextBlock>.CreateProperty<VerticalAlignment>(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, NoComparer.ValueNone)
                })
            )
        })));
        // An F# None option is null at runtime, so a null here means no notice is shown and the
        // panel holds only the row.
        FSharpOption<FSharpResult<string, string>> fetchResult = model.GiftNotice;
        if (fetchResult != null)
        {
            FSharpResult<string, string> notice = fetchResult.Value;
            // An Ok result is shown in green.
            if (notice.IsOk)
            {
                children.Add(ViewBuilder.Create<TextBlock>(
            ListModule.OfArray(new IAttr<TextBlock>[]
            {
                    AttrBuilder<TextBlock>.CreateProperty<string>(TextBlock.TextProperty, notice.ResultValue, NoComparer.ValueNone),
                    Avalonia.FuncUI.DSL.TextElement.__n1571bc6132b10dfafb4f0dae<TextBlock>("#57D18A"),
                    AttrBuilder<TextBlock>.CreateProperty<double>(Avalonia.Controls.Documents.TextElement.FontSizeProperty, 12.0, NoComparer.ValueNone)
                })
            ));
            }
            else
            {
                // Error text wraps, while the Ok line above does not, so a long error message
                // breaks onto several lines.
                children.Add(ViewBuilder.Create<TextBlock>(
            ListModule.OfArray(new IAttr<TextBlock>[]
            {
                    AttrBuilder<TextBlock>.CreateProperty<string>(TextBlock.TextProperty, notice.ErrorValue, NoComparer.ValueNone),
                    Avalonia.FuncUI.DSL.TextElement.__n1571bc6132b10dfafb4f0dae<TextBlock>("#FF8A65"),
                    AttrBuilder<TextBlock>.CreateProperty<double>(Avalonia.Controls.Documents.TextElement.FontSizeProperty, 12.0, NoComparer.ValueNone),
                    AttrBuilder<TextBlock>.CreateProperty<TextWrapping>(TextBlock.TextWrappingProperty, TextWrapping.Wrap, NoComparer.ValueNone)
                })
            ));
            }
        }

        // The spacing of 4 separates the row from the notice line when one is present.
        return ViewBuilder.Create<StackPanel>(ListModule.OfArray(new IAttr<StackPanel>[]
        {
            AttrBuilder<StackPanel>.CreateProperty<double>(StackPanel.SpacingProperty, 4.0, NoComparer.ValueNone),
            Avalonia.FuncUI.DSL.Panel.__ndb056a1b49ae8c7fba061864<StackPanel>(children.Close())
        }));
    }

    // ─── Helper de formato de tempo de zumbi ───────────────────

    internal static string zombieTime(int hp)
    {
        // hp is measured against the standard tower HP: a value equal to it gives 64 s, and twice
        // it gives 128 s.
        double seconds = 64.0 * hp / Protocol.TowerHpModule.value(Protocol.TowerHpModule.standard);
        // Below 90 s the label stays in whole seconds.
        if (seconds < 90.0)
        {
            // Rounds to the nearest second, so 45.6 s gives "~46 s".
            return PrintfModule.PrintFormatToStringThen<string>(
                new PrintfFormat<string, Unit, string, string, int>(
                    "~%P() s", new object[] { (int)Math.Round(seconds) }, null));
        }

        // Rounds to the nearest half minute: seconds/30 counts half-minutes, halved gives minutes.
        // Example: 250 s → 8.33 → 8 → 4 min; 105 s → 3.5 → 4 (banker's rounding to even) → 2 min.
        double minutes = Math.Round(seconds / 30.0) / 2.0;
        // The pt-BR culture uses a decimal comma, so 160 s (5.33 → 5 → 2.5) prints "~2,5 min". A
        // whole value such as 4 prints "~4 min" because "0.#" drops a zero fraction.
        return string.Concat(
            "~",
            minutes.ToString("0.#", CultureInfo.GetCultureInfo("pt-BR")),
            " min");
    }
}
