/*
 * Builds the visual content for one signature field in a workflow form and returns it as an
 * object. LoadDataTemplate creates a two-row Grid: a header row with a bold caption and two small
 * status icons, a signature button in the second row, and a translucent overlay across both rows.
 * Every binding path is read from the item's binding context, except the button's command, which
 * comes from an element named "workFlowForm". FindResource and FindReference look these up through
 * parentValues, so that array must be set before LoadDataTemplate runs; while it is null, only
 * application resources can be found and FindReference returns null.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace CyroRex.Views.WorkManagement.WorkFlow {
    public partial class WorkFlowForm {
        private sealed partial class SignatureFieldTemplate {
            /// <summary>
            /// Ordered list of ancestor objects used for resource and name lookup; earlier entries
            /// win, and null is allowed.
            /// </summary>
            internal object[] parentValues;

            /// <summary>
            /// Each call creates a new, separate tree, so every templated item gets its own
            /// controls.
            /// </summary>
            internal object LoadDataTemplate ()
            {
                global::Xamarin.Forms.Grid __layout_1 = new global::Xamarin.Forms.Grid();
                global::Xamarin.Forms.Internals.NameScope __namescope_1 = new global::Xamarin.Forms.Internals.NameScope();
                // Gives the root its own name scope, so names registered inside one created item
                // do not clash with another's.
                global::Xamarin.Forms.Internals.NameScope.SetNameScope(__layout_1, __namescope_1);
                __layout_1.SetValue(global::Xamarin.Forms.View.MarginProperty, new global::Xamarin.Forms.Thickness(0.0, 15.0, 0.0, 0.0));
                __layout_1.SetValue(global::Xamarin.Forms.View.HorizontalOptionsProperty, global::Xamarin.Forms.LayoutOptions.FillAndExpand);
                // IsEnabled is the negation of IsHidden, so a hidden field cannot be used; the
                // converter must be resolvable or the build throws here.
                __layout_1.SetBinding(global::Xamarin.Forms.VisualElement.IsEnabledProperty, new global::Xamarin.Forms.Binding {Path="IsHidden", Converter=(global::Xamarin.Forms.IValueConverter)FindResource("NegateBooleanConverter")});
                // Two rows sized to their content: row 0 holds the header and row 1 holds the
                // button.
                __layout_1.SetValue(global::Xamarin.Forms.Grid.RowDefinitionsProperty, new global::Xamarin.Forms.RowDefinitionCollectionTypeConverter().ConvertFromInvariantString("Auto,Auto"));
                // Also forces IsEnabled to false when IsHidden matches "True", on top of the
                // converter binding above.
                __layout_1.Triggers.Add(new global::Xamarin.Forms.DataTrigger(typeof(global::Xamarin.Forms.Grid)) {Binding=new global::Xamarin.Forms.Binding {Path="IsHidden"}, Value="True", Setters={new global::Xamarin.Forms.Setter {Property=global::Xamarin.Forms.VisualElement.IsEnabledProperty, Value=false},}});
                // Has no Grid.Row set, so it sits in row 0.
                global::Xamarin.Forms.StackLayout __layout_2 = new global::Xamarin.Forms.StackLayout();
                __layout_2.SetValue(global::Xamarin.Forms.View.MarginProperty, new global::Xamarin.Forms.Thickness(0.0, 0.0, 10.0, 0.0));
                __layout_2.SetValue(global::Xamarin.Forms.View.HorizontalOptionsProperty, global::Xamarin.Forms.LayoutOptions.StartAndExpand);
                __layout_2.SetValue(global::Xamarin.Forms.StackLayout.OrientationProperty, global::Xamarin.Forms.StackOrientation.Horizontal);
                __layout_2.SetValue(global::Xamarin.Forms.View.VerticalOptionsProperty, global::Xamarin.Forms.LayoutOptions.Center);
                global::Xamarin.Forms.Label __layout_3 = new global::Xamarin.Forms.Label();
                __layout_3.SetValue(global::Xamarin.Forms.Label.FontAttributesProperty, new global::Xamarin.Forms.FontAttributesConverter().ConvertFromInvariantString("Bold"));
                __layout_3.SetValue(global::Xamarin.Forms.View.HorizontalOptionsProperty, global::Xamarin.Forms.LayoutOptions.StartAndExpand);
                // StringFormat appends a colon, so a Label of "Approver" shows as "Approver:".
                __layout_3.SetBinding(global::Xamarin.Forms.Label.TextProperty, new global::Xamarin.Forms.Binding {Path="Label", StringFormat="{0}:"});
                // Caption colour depends on IsRequired through a converter looked up by key.
                __layout_3.SetBinding(global::Xamarin.Forms.Label.TextColorProperty, new global::Xamarin.Forms.Binding {Path="IsRequired", Converter=(global::Xamarin.Forms.IValueConverter)FindResource("WorkflowIsRequiredBooleanToColorConverter")});
                __layout_2.Children.Add (__layout_3);
                global::Xamarin.Forms.Image __layout_4 = new global::Xamarin.Forms.Image();
                __layout_4.SetValue(global::Xamarin.Forms.View.MarginProperty, new global::Xamarin.Forms.Thickness(0.0, 0.0, 4.0, 0.0));
                __layout_4.SetValue(global::Xamarin.Forms.VisualElement.HeightRequestProperty, 16.0);
                // The 16x16 icon shows only while IsOneOfManyRequired is true.
                __layout_4.SetBinding(global::Xamarin.Forms.VisualElement.IsVisibleProperty, new global::Xamarin.Forms.Binding {Path="IsOneOfManyRequired"});
                __layout_4.SetValue(global::Xamarin.Forms.Image.SourceProperty, new global::Xamarin.Forms.ImageSourceConverter().ConvertFromInvariantString("OneOfManyRequired.png"));
                __layout_4.SetValue(global::Xamarin.Forms.VisualElement.WidthRequestProperty, 16.0);
                __layout_2.Children.Add (__layout_4);
                global::Xamarin.Forms.Image __layout_5 = new global::Xamarin.Forms.Image();
                __layout_5.SetValue(global::Xamarin.Forms.VisualElement.HeightRequestProperty, 16.0);
                // TwoWay mode means a change to this image's IsVisible is written back to
                // IsRequired on the bound item.
                __layout_5.SetBinding(global::Xamarin.Forms.VisualElement.IsVisibleProperty, new global::Xamarin.Forms.Binding {Mode=global::Xamarin.Forms.BindingMode.TwoWay, Path="IsRequired"});
                __layout_5.SetValue(global::Xamarin.Forms.Image.SourceProperty, new global::Xamarin.Forms.ImageSourceConverter().ConvertFromInvariantString("IsRequired.png"));
                __layout_5.SetValue(global::Xamarin.Forms.VisualElement.WidthRequestProperty, 16.0);
                __layout_2.Children.Add (__layout_5);
                __layout_1.Children.Add (__layout_2);
                global::Xamarin.Forms.Button __layout_6 = new global::Xamarin.Forms.Button();
                __layout_6.SetValue(global::Xamarin.Forms.Grid.RowProperty, 1);
                // The command comes from the binding context of the element found under the name
                // "workFlowForm". That element is resolved once, when the tree is built, not each
                // time the binding updates.
                __layout_6.SetBinding(global::Xamarin.Forms.Button.CommandProperty, new global::Xamarin.Forms.Binding {Path="BindingContext.SignatureClickCommand", Source=FindReference("workFlowForm")});
                // Path "." passes the whole bound field item to the command as its parameter.
                __layout_6.SetBinding(global::Xamarin.Forms.Button.CommandParameterProperty, new global::Xamarin.Forms.Binding {Path="."});
                __layout_6.SetValue(global::Xamarin.Forms.View.HorizontalOptionsProperty, global::Xamarin.Forms.LayoutOptions.Start);
                __layout_6.SetValue(global::Xamarin.Forms.Button.ImageProperty, new global::Xamarin.Forms.FileImageSourceConverter().ConvertFromInvariantString("Workflow_Signature32.png"));
                __layout_6.SetValue(global::Xamarin.Forms.View.VerticalOptionsProperty, global::Xamarin.Forms.LayoutOptions.Center);
                __layout_1.Children.Add (__layout_6);
                global::Xamarin.Forms.Frame __layout_7 = new global::Xamarin.Forms.Frame();
                // Has no row set, so it starts at row 0 and spans both rows. Because it is added
                // last, it is drawn above the header and the button.
                __layout_7.SetValue(global::Xamarin.Forms.Grid.RowSpanProperty, 2);
                __layout_7.SetValue(global::Xamarin.Forms.View.MarginProperty, new global::Xamarin.Forms.Thickness(0.0, 0.0, 0.0, 0.0));
                __layout_7.SetValue(global::Xamarin.Forms.VisualElement.BackgroundColorProperty, global::Xamarin.Forms.Color.Gainsboro);
                __layout_7.SetValue(global::Xamarin.Forms.Frame.CornerRadiusProperty, 5.0f);
                __layout_7.SetValue(global::Xamarin.Forms.View.HorizontalOptionsProperty, global::Xamarin.Forms.LayoutOptions.FillAndExpand);
                // The overlay appears only when IsHidden is true, greying the field at 0.7
                // opacity.
                __layout_7.SetBinding(global::Xamarin.Forms.VisualElement.IsVisibleProperty, new global::Xamarin.Forms.Binding {Path="IsHidden"});
                __layout_7.SetValue(global::Xamarin.Forms.VisualElement.OpacityProperty, 0.7);
                __layout_7.SetValue(global::Xamarin.Forms.View.VerticalOptionsProperty, global::Xamarin.Forms.LayoutOptions.FillAndExpand);
                __layout_1.Children.Add (__layout_7);
                return __layout_1;
            }

            /// <summary>
            /// Resolves a resource key by searching the Resources of each VisualElement in
            /// parentValues in order, then the application's resources. A key found nowhere raises
            /// KeyNotFoundException, which aborts LoadDataTemplate.
            /// </summary>
            private object FindResource (string key)
            {
                if (parentValues != null)
                {
                    foreach (object parent in parentValues)
                    {
                        // Entries that are not VisualElements, or that have no Resources, are
                        // skipped.
                        if (parent is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out object resource))
                            return resource;
                    }
                }
                // Falls back to application resources only after every parent misses, so a
                // page-level key overrides an application key with the same name.
                if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.TryGetValue(key, out object applicationResource))
                    return applicationResource;
                throw new KeyNotFoundException($"StaticResource not found for key {key}");
            }

            /// <summary>
            /// Returns the first non-null result of FindByName across the Element entries of
            /// parentValues. It returns null when the array is null or no entry knows the name, and
            /// does not throw.
            /// </summary>
            private object FindReference (string name)
            {
                if (parentValues != null)
                {
                    foreach (object parent in parentValues)
                    {
                        // Entries that are not Elements are ignored.
                        if (parent is Element element)
                        {
                            object found = element.FindByName(name);
                            if (found != null)
                                return found;
                        }
                    }
                }
                return null;
            }
        }
    }
}
