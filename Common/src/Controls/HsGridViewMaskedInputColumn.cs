/*
 * Extends the masked-input grid column with a replaceable filter editor and search highlighting in
 * cells. When MaskedInputFilterEditorTemplate is set, the filter editor is a ContentControl that
 * renders that template over the DataContext of its nearest ContentControl ancestor; otherwise the
 * base editor is used. CreateCellElement loads the column's cell template and, when it yields a
 * TextBlock, swaps it for a HighlightTextBlock tied to the grid's SearchStateManager that copies
 * the TextBlock's look. Its ContainsMatch state is bound into the cell's IsHighlighted, and its
 * text is filled by SetHighlightTextBlockTextProperty.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Common.Shared;
using static Common.Shared.SharedConstants;
using static Common.Shared.SharedEnums;

namespace Common.Controls
{
    public class HsGridViewMaskedInputColumn : GridViewMaskedInputColumn
    {
        #region MaskedInputFilterEditorTemplateProperty
        private static readonly DependencyProperty MaskedInputFilterEditorTemplateProperty = DependencyProperty.Register("MaskedInputFilterEditorTemplate",
                                                                                                                        typeof(DataTemplate),
                                                                                                                        typeof(HsGridViewMaskedInputColumn),
                                                                                                                        new PropertyMetadata(null));
        #endregion

        public DataTemplate MaskedInputFilterEditorTemplate
        {
            get => (DataTemplate)GetValue(MaskedInputFilterEditorTemplateProperty);
            set => SetValue(MaskedInputFilterEditorTemplateProperty, value);
        }

        public override FrameworkElement CreateFieldFilterEditor()
        {
            try
            {
                // Without a custom template the stock masked-input filter editor is kept.
                if (MaskedInputFilterEditorTemplate == null) return base.CreateFieldFilterEditor();

                // The empty-string Content is only a starting value; the binding set next replaces
                // it.
                var contentControl = new ContentControl
                {
                    Content = string.Empty
                };

                // Setting only AncestorType makes this a FindAncestor lookup, which starts above
                // the control itself, so the template receives the DataContext of the nearest
                // enclosing ContentControl once the editor is placed in the tree.
                contentControl.SetBinding(ContentControl.ContentProperty,
                                          new Binding("DataContext")
                                          {
                                              RelativeSource = new RelativeSource
                                              {
                                                  AncestorType = typeof(ContentControl)
                                              }
                                          });

                contentControl.ContentTemplate = MaskedInputFilterEditorTemplate;

                return contentControl;
            }
            catch (Exception ex)
            {
                Log.Event("Unexpected error when CreateFieldFilterEditor", ex, LogLevel.Error);

                // Unlike the base path, a failure here gives the grid no filter editor at all.
                return null;
            }
        }

        public override FrameworkElement CreateCellElement(GridViewCell cell, object dataItem)
        {
            try
            {
                // With no cell template the cell gets an empty element and shows nothing.
                if (cell.Column.CellTemplate == null) return new FrameworkElement();

                var frameworkElement = cell.Column.CellTemplate.LoadContent();

                // Templates whose root is not a TextBlock are used unchanged; LoadContent returns
                // a DependencyObject, so a root that is not a FrameworkElement becomes null here.
                if (!(frameworkElement is TextBlock textBlock)) return frameworkElement as FrameworkElement;

                // Only the listed visual properties carry over from the template's TextBlock;
                // bindings or other settings on it are dropped.
                var highlightTextBlock = new HighlightTextBlock(DataControl.SearchStateManager)
                {
                    Foreground = textBlock.Foreground,
                    Background = textBlock.Background,
                    TextAlignment = textBlock.TextAlignment,
                    FontSize = textBlock.FontSize,
                    LineHeight = textBlock.LineHeight,
                    FontWeight = textBlock.FontWeight,
                    FontStyle = textBlock.FontStyle,
                    FontFamily = textBlock.FontFamily,
                    TextWrapping = textBlock.TextWrapping,
                    TextTrimming = textBlock.TextTrimming,
                    VerticalAlignment = textBlock.VerticalAlignment,
                    HighlightBrush = COLOR_SECONDARY,
                    DataType = DataType
                };

                // The highlight text binds to the same property path as DataMemberBinding; if
                // DataMemberBinding is null this throws and the catch returns an empty TextBlock.
                highlightTextBlock.SetBinding(HighlightTextBlock.HighlightTextProperty, new Binding(DataMemberBinding.Path.Path));
                TextBlockBehavior.SetAutoTooltip(highlightTextBlock, true);

                // TwoWay lets the ContainsMatch value computed by the highlight block drive the
                // cell's IsHighlighted flag.
                cell.SetBinding(GridViewCell.IsHighlightedProperty,
                                new Binding("ContainsMatch")
                                {
                                    Source = highlightTextBlock,
                                    Mode = BindingMode.TwoWay
                                });

                SetHighlightTextBlockTextProperty(dataItem, highlightTextBlock);

                return new Border
                {
                    Child = highlightTextBlock
                };
            }
            catch (Exception)
            {
                // Any failure yields a blank TextBlock without logging.
                return new TextBlock();
            }
        }

        /// <summary>
        /// Fills a TextBlock from the cell content: with DataMemberBinding set and non-null
        /// content, the content is formatted as text (content 42 becomes "42"); with
        /// DataMemberBinding set but null content, the existing Text is left unchanged; with no
        /// DataMemberBinding, Text is cleared.
        /// </summary>
        public void SetHighlightTextBlockTextProperty(object dataItem, TextBlock textBlock)
        {
            if (DataMemberBinding != null)
            {
                var obj = GetCellContent(dataItem);

                if (obj != null)
                {
                    textBlock.SetValue(TextBlock.TextProperty, string.Format("{0}", obj));
                    return;
                }
            }
            else
            {
                textBlock.ClearValue(TextBlock.TextProperty);
            }
        }
    }
}
