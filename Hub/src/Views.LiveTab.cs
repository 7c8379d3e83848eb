/*
 * Builds the Live tab's Avalonia FuncUI view tree from the app model, using AttrBuilder directly
 * instead of F# DSL functions. The tab docks a top stack (game bar, connection row, license
 * notices, optional activation row) and a history header above the line feed. A tier helper finds
 * the next tier's starting coin count, and the other two use it to word a tier's upper bound and
 * to pick example gifts. The model flows in and the view flows out; user actions reach the app
 * only through handler objects built with dispatch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.FuncUI.Builder;
using Avalonia.FuncUI.Types;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using static Live;
using static Model;
using ViewBuilder = Avalonia.FuncUI.DSL.ViewBuilder;

public static partial class Views
{
  /// <summary>The Live tab: join the room and see the feed.</summary>
  internal static IView liveTab(AppModel model, FSharpFunc<Msg, Unit> dispatch)
  {
    // A non-null Relay counts as connected: the username box is then disabled and the button turns
    // into a disconnect action.
    var conectado = model.Relay != null;
    var stackItems = new List<IView>();
    var rowItems = new List<IView>();
    stackItems.Add(gameBar(model, dispatch));
    rowItems.Add(rowTitle("Live"));

    var acesso = model.License;
    License.License usuario = null;
    // Checked and Pending both carry a license whose user is shown read-only; other cases show an
    // editable username box only when their Tag is 0, and otherwise show nothing here.
    switch (acesso)
    {
      case LicenseOnline.Access.Checked conferido:
        usuario = conferido.Item1;
        break;
      case LicenseOnline.Access.Pending pendente:
        usuario = pendente.Item;
        break;
      default:
        if (acesso.Tag == 0)
        {
          rowItems.Add(label("@"));
          rowItems.Add(ViewBuilder.Create<TextBox>(ListModule.OfArray(new IAttr<TextBox>[]{
            propAttr<TextBox, string>(TextBox.TextProperty, model.Username),
            propAttr<TextBox, string>(TextBox.WatermarkProperty, "usuário do TikTok"),
            propAttr<TextBox, double>(Layoutable.WidthProperty, 240),
            propAttr<TextBox, bool>(InputElement.IsEnabledProperty, !conectado),
            AttrBuilder<TextBox>.CreateSubscription<string>(TextBox.TextProperty, new SetUsernameHandler(dispatch), null)})));
        }
        break;
    }
    // usuario is still null after the default branch, so the read-only handle appears only for
    // Checked or Pending access.
    if (usuario != null)
    {
      rowItems.Add(ViewBuilder.Create<TextBlock>(ListModule.OfArray(new IAttr<TextBlock>[]{
        propAttr<TextBlock, string>(TextBlock.TextProperty, "@" + usuario.User),
        propAttr<TextBlock, FontWeight>(TextElement.FontWeightProperty, FontWeight.SemiBold),
        propAttr<TextBlock, VerticalAlignment>(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)})));
    }

    // Being connected takes priority over a running license check, so the disconnect label is
    // never replaced by the checking text.
    var textoBotao = conectado ? "Desconectar" : model.LicenseChecking ? "Conferindo a licença..." : "Conectar na live";
    // Only the connect state gets the accent class; an empty list removes it again through
    // classesAttr's setter.
    var classesBotao = conectado ? FSharpList<string>.Empty : FSharpList<string>.Cons("accent", FSharpList<string>.Empty);
    // The button is disabled only while a license check runs and no relay exists, so disconnecting
    // always stays possible.
    rowItems.Add(ViewBuilder.Create<Button>(ListModule.OfArray(new IAttr<Button>[]{
      propAttr<Button, object>(ContentControl.ContentProperty, textoBotao),
      classesAttr<Button>(classesBotao),
      propAttr<Button, bool>(InputElement.IsEnabledProperty, conectado || !model.LicenseChecking),
      AttrBuilder<Button>.CreateSubscription<RoutedEventArgs>(Button.ClickEvent, new ToggleLiveClickHandler(dispatch), null)})));
    stackItems.Add(row(ListModule.OfSeq(rowItems)));

    var status = model.License;
    // A blocked status is not reported while a check is running, so an earlier result is not shown
    // as final.
    var bloqueado = LicenseOnline.isBlocked(status) && !model.LicenseChecking;
    if (bloqueado)
    {
      stackItems.Add(notice("#FF8A65", LicenseOnline.describe(status) + ". " + LicenseOnline.advice(status)));
    }
    else if (status is LicenseOnline.Access.Checked conferidoStatus
             && conferidoStatus.Item2 is LicenseOnline.Status.Allowed permitido
             && permitido.Item.Source is LicenseOnline.Source.Offline)
    {
      // A grey informational notice is shown only for an Allowed result whose source is Offline.
      stackItems.Add(notice("#7C8592", LicenseOnline.describe(status)));
    }

    if (!model.LicenseChecking && (LicenseOnline.needsCode(model.License) || LicenseOnline.needsPass(model.License)))
    {
      stackItems.Add(activationRow(model, dispatch));
    }

    // topo and cabecalho are both docked Top, and the feed is added after them, so the feed fills
    // the remaining space.
    var topo = ViewBuilder.Create<StackPanel>(ListModule.OfArray(new IAttr<StackPanel>[]{
      propAttr<StackPanel, Dock>(DockPanel.DockProperty, Dock.Top),
      propAttr<StackPanel, double>(StackPanel.SpacingProperty, 10),
      marginAttr<StackPanel>(0, 0, 0, 12),
      childrenAttr<StackPanel>(stackItems)}));

    // Docked Right and listed before the title, so the title takes the rest of the header row; it
    // is disabled when the log is empty.
    var limpar = ViewBuilder.Create<Button>(ListModule.OfArray(new IAttr<Button>[]{
      propAttr<Button, Dock>(DockPanel.DockProperty, Dock.Right),
      propAttr<Button, object>(ContentControl.ContentProperty, "Limpar histórico"),
      propAttr<Button, bool>(InputElement.IsEnabledProperty, !model.Log.IsEmpty),
      AttrBuilder<Button>.CreateSubscription<RoutedEventArgs>(Button.ClickEvent, new ClearHistoryClickHandler(dispatch), null)}));

    var cabecalho = ViewBuilder.Create<DockPanel>(ListModule.OfArray(new IAttr<DockPanel>[]{
      propAttr<DockPanel, Dock>(DockPanel.DockProperty, Dock.Top),
      marginAttr<DockPanel>(0, 0, 0, 8),
      childrenAttr<DockPanel>(new IView[]{
        limpar,
        ViewBuilder.Create<TextBlock>(ListModule.OfArray(new IAttr<TextBlock>[]{
          propAttr<TextBlock, string>(TextBlock.TextProperty, "Histórico (" + model.Log.Length.ToString(CultureInfo.InvariantCulture) + ")"),
          propAttr<TextBlock, FontWeight>(TextElement.FontWeightProperty, FontWeight.SemiBold),
          propAttr<TextBlock, VerticalAlignment>(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)}))})}));

    // The last child, the feed, has no Dock value and fills what is left under the two top-docked
    // panels.
    return ViewBuilder.Create<DockPanel>(ListModule.OfArray(new IAttr<DockPanel>[]{
      marginAttr<DockPanel>(0, 12, 0, 0),
      childrenAttr<DockPanel>(new IView[]{
        topo,
        cabecalho,
        LineFeed(model)})}));
  }

  internal static FSharpOption<int> nextFrom(AppModel model, TierRow tier)
  {
    // Maps the draft tiers to coin values, keeps those passing AboveTierFilter for this tier,
    // sorts them ascending and returns the smallest, or None when none remain.
    return ListModule.TryHead(ListModule.Sort(ListModule.Filter(new AboveTierFilter(tier), ListModule.Map(CoinsSelector.Instance, model.Draft.Tiers))));
  }

  internal static string tierEnd(AppModel model, TierRow tier)
  {
    var next = nextFrom(model, tier);
    // F# None is null from C#, so this check means no later tier exists and the tier is
    // open-ended.
    if (next == null)
    {
      return "moedas ou mais";
    }
    // Example: next tier at 100 and From 10 gives "a 99 moedas"; with next at 11 and From 10 the
    // tier holds a single value and falls through.
    if (next.Value - 1 != tier.From)
    {
      return "a " + (next.Value - 1).ToString(CultureInfo.InvariantCulture) + " moedas";
    }
    // Single-value tier: From 1 reads "moeda", any other value reads "moedas".
    return tier.From == 1 ? "moeda" : "moedas";
  }

  internal static FSharpList<string> tierExamples(AppModel model, TierRow tier)
  {
    var next = nextFrom(model, tier);
    ICollection<GiftInfo> gifts = model.Engine.Gifts.Gifts.Values;
    // Gifts passing GiftInTierPredicate for this tier and the next bound are sorted by
    // GiftCoinsNameSelector, mapped to names, deduplicated in that sorted order and cut to at most
    // four.
    return SeqModule.ToList(SeqModule.Truncate(4, SeqModule.Distinct(SeqModule.Map(GiftNameSelector.Instance, SeqModule.SortBy(GiftCoinsNameSelector.Instance, SeqModule.Filter(new GiftInTierPredicate(tier, next), gifts))))));
  }

  private static IAttr<T> propAttr<T, TValue>(AvaloniaProperty<TValue> property, TValue value)
  {
    // No custom comparer is passed, so FuncUI applies its default comparison when deciding whether
    // the property changed.
    return AttrBuilder<T>.CreateProperty<TValue>(property, value, FSharpValueOption<FSharpFunc<Tuple<object, object>, bool>>.ValueNone);
  }

  private static IAttr<T> marginAttr<T>(double left, double top, double right, double bottom)
  {
    return propAttr<T, Thickness>(Layoutable.MarginProperty, new Thickness(left, top, right, bottom));
  }

  private static IAttr<T> childrenAttr<T>(IEnumerable<IView> views) where T : Panel
  {
    // Only a getter for the panel's Children collection is supplied, with no setter, so the child
    // views are applied to the existing collection.
    return AttrBuilder<T>.CreateContentMultiple(
      "Children",
      FSharpValueOption<FSharpFunc<T, object>>.NewValueSome(FuncConvert.FromFunc<T, object>(panel => panel.Children)),
      FSharpValueOption<FSharpFunc<Tuple<T, object>, Unit>>.ValueNone,
      ListModule.OfSeq(views));
  }

  private static IAttr<T> classesAttr<T>(FSharpList<string> classes) where T : StyledElement
  {
    return AttrBuilder<T>.CreateProperty<FSharpList<string>>(
      "Classes",
      classes,
      FSharpValueOption<FSharpFunc<T, FSharpList<string>>>.NewValueSome(FuncConvert.FromFunc<T, FSharpList<string>>(element => ListModule.OfSeq(element.Classes))),
      FSharpValueOption<FSharpFunc<Tuple<T, FSharpList<string>>, Unit>>.NewValueSome(FuncConvert.FromAction<Tuple<T, FSharpList<string>>>(pair =>
      {
        // Clearing before adding replaces the whole set, so a class left out of the new list, such
        // as accent, is removed from the element.
        pair.Item1.Classes.Clear();
        pair.Item1.Classes.AddRange(pair.Item2);
      })),
      FSharpValueOption<FSharpFunc<Tuple<object, object>, bool>>.ValueNone);
  }
}
