/*
 * Builds one team's editor row in the Avalonia FuncUI view tree from the current AppModel, and
 * routes every edit back through dispatch as a Msg. teamEditor reads the team's draft look, its
 * chat command, any loaded photo preview and any image warning. It lays these out as a round photo
 * on the left, a name and command row, and a photo row. The local helpers prop, brush, view and
 * children wrap the FuncUI builder calls so the tree reads as nested constructors.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.FuncUI.Builder;
using Avalonia.FuncUI.Types;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using static global::Model;
using static global::Protocol;
using ViewBuilder = Avalonia.FuncUI.DSL.ViewBuilder;
using SubPatchOptions = Avalonia.FuncUI.DSL.SubPatchOptions;

public static partial class Views
{
    /// <summary>
    /// Pure of side effects: it only reads model and returns a view description, and each user
    /// action reaches the update loop through dispatch. The event handlers carry team, so a single
    /// handler type serves both teams.
    /// </summary>
    internal static IView teamEditor(AppModel model, FSharpFunc<Msg, Unit> dispatch, Team team) {
  // look supplies the name for the name box and the optional image key. A null Image is F# None,
  // meaning no photo has been chosen.
  var look = PerTeam.get<LookDraft>(team, model.Draft.Teams);
  var ring = team.IsBlue ? "#4F8BFF" : "#FF5A5F";
  // The command box shows the team's current chat command from model.Draft, chosen by team colour
  // like the ring colour above.
  var command = team.IsBlue ? model.Draft.JoinBlue : model.Draft.JoinRed;
  // Picks the mapper that turns typed command text into the Msg for this team's command, matching
  // the colour test used for command.
  var valueCommandChanged = team.IsBlue ? (FSharpFunc<string, Msg>)JoinBlueMessageMapper.Instance : (FSharpFunc<string, Msg>)JoinRedMessageMapper.Instance;
  // The photo is looked up by its key in model.Previews; a key with no loaded bitmap yields None,
  // so the preview falls back to the text placeholder instead of failing.
  FSharpOption<Bitmap> photo = look.Image == null ? null : MapModule.TryFind<string, Bitmap>(look.Image.Value, model.Previews);
  // UniformToFill fills the whole 64×64 frame and crops any overflow. Together with CornerRadius
  // 32 (half of 64) and ClipToBounds on the Border, this shows the photo as a circle.
  IView preview = photo != null
      ? view<Image>(
          prop<Image, IImage>(Image.SourceProperty, photo.Value),
          prop<Image, Stretch>(Image.StretchProperty, Stretch.UniformToFill))
      : view<TextBlock>(
          prop<TextBlock, string>(TextBlock.TextProperty, "sem foto"),
          prop<TextBlock, double>(TextBlock.FontSizeProperty, 11.0),
          prop<TextBlock, IBrush>(TextBlock.ForegroundProperty, brush("#7C8592")),
          prop<TextBlock, HorizontalAlignment>(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
          prop<TextBlock, VerticalAlignment>(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
  // The first button's label reflects whether an image is set. The remove button is disabled when
  // there is none. NewOnChangeOf(team) makes FuncUI re-subscribe each handler only when team
  // changes, not on every render.
  var photoRow = new List<IView>
  {
      view<Button>(
          prop<Button, string>(ContentControl.ContentProperty, look.Image != null ? "Trocar foto..." : "Escolher foto..."),
          AttrBuilder<Button>.CreateSubscription<RoutedEventArgs>(Button.ClickEvent, new PickTeamImageHandler(dispatch, team), FSharpOption<SubPatchOptions>.Some(SubPatchOptions.NewOnChangeOf(team)))),
      view<Button>(
          prop<Button, string>(ContentControl.ContentProperty, "Tirar foto"),
          prop<Button, bool>(InputElement.IsEnabledProperty, look.Image != null),
          AttrBuilder<Button>.CreateSubscription<RoutedEventArgs>(Button.ClickEvent, new RemoveTeamImageHandler(dispatch, team), FSharpOption<SubPatchOptions>.Some(SubPatchOptions.NewOnChangeOf(team))))
  };
  // A team error, when one is recorded in model.ImageWarnings, joins the photo row so it sits
  // beside the choose and remove buttons; without one the row holds only the two buttons.
  if (MapModule.TryFind<Team, string>(team, model.ImageWarnings) is FSharpOption<string> warning)
  {
      // Wrapping with MaxWidth 360 makes a long warning grow downward instead of widening the row.
      photoRow.Add(view<TextBlock>(
          prop<TextBlock, string>(TextBlock.TextProperty, warning.Value),
          prop<TextBlock, IBrush>(TextBlock.ForegroundProperty, brush("#FF8A65")),
          prop<TextBlock, double>(TextBlock.FontSizeProperty, 12.0),
          prop<TextBlock, TextWrapping>(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
          prop<TextBlock, double>(Layoutable.MaxWidthProperty, 360.0),
          prop<TextBlock, VerticalAlignment>(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));
  }
  // The Border is docked left with a right margin of 14, and the StackPanel takes the remaining
  // width. It holds two rows spaced 8 apart: name and command, then the photo controls.
  return view<DockPanel>(
      prop<DockPanel, Thickness>(Layoutable.MarginProperty, new Thickness(0.0, 4.0)),
      children<DockPanel>(
          view<Border>(
              prop<Border, Dock>(DockPanel.DockProperty, Dock.Left),
              prop<Border, double>(Layoutable.WidthProperty, 64.0),
              prop<Border, double>(Layoutable.HeightProperty, 64.0),
              prop<Border, CornerRadius>(Border.CornerRadiusProperty, new CornerRadius(32.0)),
              prop<Border, bool>(Visual.ClipToBoundsProperty, true),
              prop<Border, Thickness>(Border.BorderThicknessProperty, new Thickness(3.0)),
              prop<Border, IBrush>(Border.BorderBrushProperty, brush(ring)),
              prop<Border, IBrush>(Border.BackgroundProperty, brush("#262A33")),
              prop<Border, Thickness>(Layoutable.MarginProperty, new Thickness(0.0, 0.0, 14.0, 0.0)),
              AttrBuilder<Border>.CreateContentSingle(Decorator.ChildProperty, FSharpOption<IView>.Some(preview))),
          view<StackPanel>(
              prop<StackPanel, double>(StackPanel.SpacingProperty, 8.0),
              prop<StackPanel, VerticalAlignment>(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
              children<StackPanel>(
                  row(ListModule.OfArray(new IView[]
                  {
                      label("Nome"),
                      view<TextBox>(
                          prop<TextBox, string>(TextBox.TextProperty, look.Name),
                          prop<TextBox, double>(Layoutable.WidthProperty, 200.0),
                          prop<TextBox, int>(TextBox.MaxLengthProperty, 16),
                          AttrBuilder<TextBox>.CreateSubscription<string>(TextBox.TextProperty, new TeamNameChangedHandler(dispatch, team), FSharpOption<SubPatchOptions>.Some(SubPatchOptions.NewOnChangeOf(team)))),
                      label("Comando no chat"),
                      view<TextBox>(
                          prop<TextBox, string>(TextBox.TextProperty, command),
                          prop<TextBox, double>(Layoutable.WidthProperty, 140.0),
                          AttrBuilder<TextBox>.CreateSubscription<string>(TextBox.TextProperty, new DispatchMappedHandler(dispatch, valueCommandChanged), FSharpOption<SubPatchOptions>.Some(SubPatchOptions.NewOnChangeOf(team))))
                  })),
                  row(ListModule.OfSeq(photoRow))))));

  // Passes ValueNone as the comparer, so FuncUI uses its default equality to decide whether the
  // property needs re-setting.
  static IAttr<T> prop<T, V>(AvaloniaProperty property, V value) =>
      AttrBuilder<T>.CreateProperty<V>(property, value, FSharpValueOption<FSharpFunc<Tuple<object, object>, bool>>.ValueNone);

  // color must be a string Color.Parse accepts, such as the #RRGGBB literals used here. A new
  // brush is created on each call.
  static IBrush brush(string color) => new ImmutableSolidColorBrush(Color.Parse(color));

  // Builds a view of control type T from its attributes, in the order given.
  static IView view<T>(params IAttr<T>[] attrs) => ViewBuilder.Create<T>(ListModule.OfArray(attrs));

  // Supplies only a getter for panel.Children and no setter, so FuncUI patches the existing
  // Children collection in place. Restricting T to Panel guarantees that collection exists.
  static IAttr<T> children<T>(params IView[] views) where T : Panel =>
      AttrBuilder<T>.CreateContentMultiple(
          "Children",
          FSharpValueOption<FSharpFunc<T, object>>.NewValueSome(FuncConvert.FromFunc<T, object>(panel => panel.Children)),
          FSharpValueOption<FSharpFunc<Tuple<T, object>, Unit>>.ValueNone,
          ListModule.OfArray(views));
}
}
