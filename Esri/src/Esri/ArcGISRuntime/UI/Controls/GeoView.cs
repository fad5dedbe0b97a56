using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Android.Animation;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Internal;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Properties;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.UI;
using RuntimeCoreNet.GeneratedWrappers;
using Size = System.Drawing.Size;

namespace Esri.ArcGISRuntime.UI.Controls
{
	public abstract class GeoView : ViewGroup,
		ICoreCallback_GeoView_NavigationChanged,
		ICoreCallback_GeoView_DrawStatusChanged,
		ICoreCallback_GeoView_LayerViewStateChanged,
		ICoreCallback_GeoView_SpatialReferenceChanged,
		ICoreCallback_GeoView_ViewpointChanged,
		ICoreCallback_GeoView_AttributionChanged,
		IGeoView,
		INotifyPropertyChanged
	{
		/// <summary>
		/// A view to display attribution
		/// </summary>
		private LinearLayout _attributionView;
		private TextView _poweredByEsriTextView;
		private TextView _esriAttributionTextView;

		private ImageView _previewImageView;

		/// <summary>
		/// Models (or model,device pairs) that require the default EGLConfigChooser
		/// </summary>
		private static string[] s_modelsRequiringDefaultEglConfigChooser = new string[]
		{
			"Nexus S", 
			"Nexus S 4G", 
			"SPH-D720", 
			"GT-P5110", 
			"P027", 
			"Galaxy Nexus,maguro",
			"SM-T113,goyavewifi",
			"iris X1,X1C",
			"Sparkle V,Sparkle_V_sprout",
			"M353,mx3",
			"GT-I9500,ja3g"
		};

		private static bool? s_useDefaultConfigChooser = null;

		private Callout _callout;
		private static IWindowManager s_windowManager;
		private TimeAnimator _pulseHandler;
		private Handler _mainLooperHandler;

		private CalloutStyle _calloutStyle;

		private bool _lastIsNavigatingState;

		private readonly CoreGeoView _coreReference;
		private RuntimeCoreNet.GeneratedWrappers.CoreDrawStatus _lastDrawStatus = RuntimeCoreNet.GeneratedWrappers.CoreDrawStatus.Completed;
		private static readonly CoreGraphicAPIType s_GraphicAPIType;
		private GraphicsOverlayCollection _graphicsOverlays;
		internal readonly UserInteractionHandler DeviceInteractionHandler;
		private object _thisLock = new object();
		private DispatcherTimer _resizeDelayTimer;

		public abstract void CancelSetViewpointOperations();

		internal abstract Layer FindLayerByCoreLayer(CoreLayer coreLayer);

		internal abstract void ResizeCoreView(int width, int height);

		internal abstract Size GetCoreViewSize();

		/// <summary>
		/// The window manager is captured before the design-mode check so that display metrics work
		/// in the designer too. The graphics API is chosen once, before any control uses the core.
		/// </summary>
		static GeoView()
		{
			// This can be null if the application context is not yet available. GetDisplayMetrics
			// tries again later.
			s_windowManager = Android.App.Application.Context?.GetSystemService(Android.Content.Context.WindowService)?.JavaCast<IWindowManager>();

			if (DesignTime.IsDesignMode)
				return;

			// This must run before the first generated wrapper call below.
			ArcGISRuntimeEnvironment.OnBeforeFirstUseOfGeneratedWrapper();
			s_GraphicAPIType = CoreGraphicAPIType.OpenGL;
			CoreArcGISRuntimeEnvironment.SetGraphicsAPI(s_GraphicAPIType);
		}

		#region Constructors

		internal GeoView(CoreGeoView geoView, Android.Content.Context context)
			: base(context)
		{
			_coreReference = geoView;
			DeviceInteractionHandler = CreateInteractionHandler();

			Initialize(geoView);
		}

		internal GeoView(CoreGeoView geoView, Android.Content.Context context, Android.Util.IAttributeSet attr)
			: base(context, attr)
		{
			_coreReference = geoView;
			DeviceInteractionHandler = CreateInteractionHandler();

			Initialize(geoView);
		}

		internal GeoView(CoreGeoView geoView)
			: base(Android.App.Application.Context)
		{
			_coreReference = geoView;
			DeviceInteractionHandler = CreateInteractionHandler();

			Initialize(geoView);
		}

		#endregion Constructors

		internal void Initialize(CoreGeoView geoView)
		{
			if (DesignTime.IsDesignMode)
				return;

			// Leaving the window cancels any running SetViewpoint animations.
			ViewDetachedFromWindow += (s, e) => { CancelSetViewpointOperations(); };

			// The managed overlays and selection properties are built from the core before
			// callbacks are registered, so callbacks see initialized properties.
			InitializeDependencyProperties();

			// Register the core callbacks
			geoView.SetDrawStatusChangedCallback(this);
			geoView.SetLayerViewStateChangedCallback(this);
			geoView.SetNavigationChangedCallback(this);
			geoView.SetSpatialReferenceChangedCallback(this);
			geoView.SetViewpointChangedCallback(this);
			geoView.SetAttributionChangedCallback(this);
		}

		internal CoreGeoView CoreGeoView
		{
			get { return _coreReference; }
		}

		#region Internal API surface

		/// <summary>Wrappers for the <see cref="ViewGroup"/> methods that skip the check for internal constructs.</summary>
		internal void AddViewInternal(View child)
		{
			base.AddView(child, -1, LayoutParameters); // -1 for index so it simply adds to the end
		}
		internal void AddViewInternal(View child, LayoutParams layoutParams)
		{
			base.AddView(child, -1, layoutParams); // -1 for index so it simply adds to the end
		}
		internal void RemoveViewInternal(View child)
		{
			base.RemoveView(child);
		}

		internal void CreateCoreDevice()
		{
			CoreDevice = CoreDevice.CreateOGL();
		}

		/// <summary>
		/// This builds a full-size vertical layout pinned to the bottom, holding a translucent
		/// strip. The attribution text sits on the left and takes the spare width, and the fixed
		/// label sits on the right.
		/// </summary>
		internal void AddAttributionView()
		{
			_attributionView = new LinearLayout(Context)
			{
				LayoutParameters = new LinearLayout.LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent),
				Visibility = DesignTime.IsDesignMode ? ViewStates.Visible : IsAttributionTextVisible ? ViewStates.Visible : ViewStates.Gone,
				Orientation = Orientation.Vertical
			};
			_attributionView.SetGravity(GravityFlags.Bottom);

			//Setup a horizontal container for the esri and attribution text views
			LinearLayout horizontalLayout = new LinearLayout(Context)
			{
				LayoutParameters = new LinearLayout.LayoutParams(LayoutParams.MatchParent, LayoutParams.WrapContent),
				Orientation = Orientation.Horizontal
			};
			// The background is white at alpha 166 of 255, about 65% opaque, so the map shows
			// faintly through the strip.
			horizontalLayout.SetBackgroundColor(Color.Argb(166, 255, 255, 255));
			_attributionView.AddView(horizontalLayout);

			//The esri attribution will expand to occupy as much room as it wants on the left hand side.
			//Then space is left on the right for the text
			_esriAttributionTextView = new TextView(Context)
			{
				LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent) { Gravity = GravityFlags.Left, Weight = 1 },
				Ellipsize = TextUtils.TruncateAt.End,
				Text = _coreReference?.AttributionText
			};

			// This is 2 dp in pixels, despite the name. For example, at density 3 it gives 6 px of
			// padding.
			double halfScaleFactor = 2 * GetScaleFactor();
			int padding = (int)halfScaleFactor;
			_esriAttributionTextView.SetPadding(padding, padding, padding, padding);
			_esriAttributionTextView.SetTextSize(ComplexUnitType.Dip, 15);
			_esriAttributionTextView.SetTextColor(Color.Rgb(50, 50, 50));
			_esriAttributionTextView.SetTextIsSelectable(false); //Text disappears if selected and don't want testing to select it
			_esriAttributionTextView.SetSingleLine(true);
			// Pressing the text toggles it: a single line expands to many lines, and several lines
			// collapse back to one.
			_esriAttributionTextView.Click += (s, e) =>
			{
				//Toggle between collapsed and expanded on press
				_esriAttributionTextView.SetSingleLine(_esriAttributionTextView.LineCount != 1);
			};
			horizontalLayout.AddView(_esriAttributionTextView);

			_poweredByEsriTextView = new TextView(Context)
			{
				LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent) { Gravity = GravityFlags.Right },
				Text = "Powered by Esri"
			};

			// The label gets 10 dp of horizontal padding. For example, at density 2.5 that is 25
			// px.
			int rightPadding = (int)(10 * GetScaleFactor());
			_poweredByEsriTextView.SetPadding(rightPadding, padding, rightPadding, padding);
			_poweredByEsriTextView.SetTextSize(ComplexUnitType.Dip, 15);
			_poweredByEsriTextView.SetTextColor(Color.Rgb(50, 50, 50));
			horizontalLayout.AddView(_poweredByEsriTextView);

			// The attribution view is added through the internal wrapper because the public
			// AddView overloads throw.
			AddViewInternal(_attributionView, new ViewGroup.LayoutParams(LayoutParams.MatchParent, LayoutParams.WrapContent));
			_attributionView.RequestLayout();
		}

		/// <summary>
		/// The callout is added after the attribution view, so it is drawn above it.
		/// </summary>
		internal virtual void OglInit()
		{
			AddAttributionView();
			_callout = new Callout(Context);
			ViewGroup.LayoutParams calloutLayoutParams =
				new ViewGroup.LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
			AddViewInternal(_callout, calloutLayoutParams);
		}

		internal void InitializeDesignTime()
		{
			// The designer needs a full-size view to show the preview image.
			this.LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);

			//On Xamarin, a view must be added in order to be able to preview local images at design-time.
			AddDesignTimePreviewImage();
			//Add attribution
			AddAttributionView();
		}

		private void UpdateAttributionText()
		{
			if (_esriAttributionTextView != null)
				_esriAttributionTextView.Text = _coreReference.AttributionText;
		}

		/// <summary>
		/// This returns false so the touch continues to the rest of the handling.
		/// </summary>
		private bool ExpandAttribution()
		{
			//Expand if collapsed
			_esriAttributionTextView.SetSingleLine(false);
			//Allow Touch event
			return false;
		}

		private void CollapseAttribution()
		{
			//Collapse the attribution
			_esriAttributionTextView.SetSingleLine(true);
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			// The base call is not relied on for size. The measured size is only the padding
			// resolved against the specs, so it fills an exact or bounded parent.
			base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
			if (_attributionView != null)
				MeasureChild(_attributionView, widthMeasureSpec, View.MeasureSpec.MakeMeasureSpec(View.MeasureSpec.GetSize(heightMeasureSpec), MeasureSpecMode.AtMost));
			if (DesignTime.IsDesignMode)
				MeasureChild(_previewImageView, widthMeasureSpec, heightMeasureSpec);

			int desiredWidth = PaddingLeft + PaddingRight;
			int desiredHeight = PaddingTop + PaddingBottom;

			int width = View.ResolveSize(desiredWidth, widthMeasureSpec);
			int height = View.ResolveSize(desiredHeight, heightMeasureSpec);
			SetMeasuredDimension(width, height);
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
		{
			if (_attributionView != null)
				_attributionView.Layout(PaddingLeft, PaddingTop, MeasuredWidth - PaddingRight, MeasuredHeight - PaddingBottom);
			if (DesignTime.IsDesignMode)
				_previewImageView.Layout(PaddingLeft, PaddingTop, MeasuredWidth - PaddingRight, MeasuredHeight - PaddingBottom);
			else
			{
				// Insets are re-sent on each layout because the attribution height that feeds the
				// bottom inset is known only after layout.
				UpdateViewInsets();
				if (_callout != null)
					ArrangeCallout();
			}
		}

		private void ApplyAttributionVisibilityToView()
		{
			//Add attribution
			if (_attributionView != null)
				_attributionView.Visibility = IsAttributionTextVisible ? ViewStates.Visible : ViewStates.Gone;

			// The bottom viewpoint inset includes the attribution height, so it must be recomputed
			// whenever visibility changes.
			UpdateViewInsets();
		}

		internal void AddDesignTimePreviewImage()
		{
			// The resource name is built from the concrete type name, so each subclass needs its
			// own embedded image with the "DesignImage.jpg" suffix.
			string imageResourceName = "Esri.ArcGISRuntime.UI.Controls." + this.GetType().Name + "DesignImage.jpg";

			// Load the image from the managed assembly
			Bitmap previewImage = null;
			using (Stream stream = Assembly.GetAssembly(this.GetType()).GetManifestResourceStream(imageResourceName))
				previewImage = BitmapFactory.DecodeStream(stream);

			// Create the image view to display the design-time image preview
			_previewImageView = new ImageView(Context)
			{
				LayoutParameters = new LayoutParams(ViewGroup.LayoutParams.MatchParent, LayoutParams.MatchParent)
			};
			_previewImageView.SetAdjustViewBounds(true);
			_previewImageView.SetScaleType(ImageView.ScaleType.CenterCrop);
			_previewImageView.SetImageBitmap(previewImage);

			AddViewInternal(_previewImageView);
		}

		/// <summary>
		/// The result is worked out once per process and cached in a static field. Entries in the
		/// list match either the model alone or "model,device", so an entry with a comma applies
		/// only to that device of the model.
		/// </summary>
		internal static bool UseDefaultEGLConfigChooser()
		{
			// Lazily compute whether or not the current device model requires the default EGLConfigChooser
			if (!s_useDefaultConfigChooser.HasValue)
			{
				string currentModel = Android.OS.Build.Model;

				// Is the model missing?
				if (string.IsNullOrEmpty(currentModel))
				{
					s_useDefaultConfigChooser = false;
					return false;
				}

				// A null device becomes empty, so the combined key is "model," and matches no
				// entry with a device part.
				string currentDevice = Android.OS.Build.Device ?? string.Empty;
				s_useDefaultConfigChooser =
					s_modelsRequiringDefaultEglConfigChooser.Contains(currentModel) ||
					s_modelsRequiringDefaultEglConfigChooser.Contains(currentModel + "," + currentDevice);
			}

			// Return cached result
			return s_useDefaultConfigChooser.Value;
		}

		#endregion Internal API surface

		#region API

		/// <summary>
		/// Nothing is shown until the view has a spatial reference, or if the callout has not been
		/// created yet.
		/// </summary>
		private void ShowCalloutAtInternal(MapPoint location, View calloutContent, PointF leaderOffset)
		{
			if (location == null)
				throw new ArgumentNullException("location");

			if (_callout == null) return;

			// Get the default spatial reference for the view; if the view does not have a spatial reference yet,
			// the callout is not shown.
			SpatialReference viewSR = SpatialReference;
			if (viewSR == null) return;

			_callout.Content = calloutContent;

			// Set the offset from the pivot point.
			_callout.LeaderOffsetX = (leaderOffset == null) ? 0 : leaderOffset.X;
			_callout.LeaderOffsetY = (leaderOffset == null) ? 0 : leaderOffset.Y;

			// If the spatial references don't match, transform to the mapview's spatial reference, otherwise leave the
			// anchor the same.
			if (location.SpatialReference != null && !location.SpatialReference.IsEqual(viewSR))
				location = GeometryEngine.Project(location, viewSR) as MapPoint;
			// If no spatial reference on the anchor, assume it is the default
			else if (location.SpatialReference == null)
			{
				//Make sure Z is handled
				if (location.HasZ)
					location = new MapPoint(location.X, location.Y, location.Z, viewSR);
				else
					location = new MapPoint(location.X, location.Y, viewSR);
			}

			// Set the callout's anchor
			_callout.AnchorLocation = location;

			// Position the callout
			ArrangeCallout();
		}

		private View GenerateCalloutContents(CalloutDefinition calloutDefinition)
		{
			return new CalloutDefinitionView(Context, calloutDefinition);
		}

		private void DismissCalloutInternal()
		{
			if (_callout != null)
			{
				_callout.Visibility = ViewStates.Gone;
				_callout.Content = null;
			}
		}

		private bool IsCalloutVisibleInternal
		{
			get { return (_callout != null && _callout.Content != null); }
		}

		/// <summary>
		/// The callout is placed from the screen position of its anchor. In a map it counts as off
		/// screen once it falls outside the core view size. In a scene it stays visible when hidden
		/// by terrain or the base surface while the camera is above 10,000 in Z.
		/// </summary>
		private void ArrangeCallout()
		{
			if (!IsCalloutVisible)
				return;

			LocationVisibility visibility = LocationVisibility.NotOnScreen;
			Size size = GetCoreViewSize();
			MapPoint anchorLocation = _callout.AnchorLocation;
			int width = size.Width;
			int height = size.Height;

			PointF callOutLocation = new PointF(0,0);

			if (this is MapView)
			{
				callOutLocation = ((MapView)this).LocationToScreen(anchorLocation);
				visibility = (callOutLocation.X < 0 || callOutLocation.Y < 0 || callOutLocation.X > width || callOutLocation.Y > height)
					 ? LocationVisibility.NotOnScreen : LocationVisibility.Visible;
			}
			else if (this is SceneView)
			{
				callOutLocation = ((SceneView)this).LocationToScreen(anchorLocation, out visibility);
				if ((visibility == LocationVisibility.HiddenByElevation || visibility == LocationVisibility.HiddenByBaseSurface) && ((SceneView)this).Camera.Location.Z > 1e4)
					visibility = LocationVisibility.Visible;
			}

			_callout.UpdateVisibility(visibility);

			if (visibility != LocationVisibility.NotOnScreen)
			{
				double scaleFactor = GetScaleFactor();

				// Adjust available drawing area to take the view insets into account
				Size availableSize = new Size(this.MeasuredWidth - (int)Math.Round(ViewInsetsLeft * scaleFactor) - (int)Math.Round(ViewInsetsRight * scaleFactor), 
											  this.MeasuredHeight - (int)Math.Round(ViewInsetsTop * scaleFactor) - (int)Math.Round(ViewInsetsBottom * scaleFactor));

				_callout.Update(size, availableSize, callOutLocation, false);
			}
		}

		#endregion API

		#region Public API surface

		#region ViewGroup overrides

		[EditorBrowsable(EditorBrowsableState.Never)]
		public override void AddView(View child)
		{
			throw new System.NotSupportedException(String.Format(Esri.ArcGISRuntime.Properties.Resources.GetString("Method_InternalUseOnly"), "AddView"));
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override void AddView(View child, int index)
		{
			throw new System.NotSupportedException(String.Format(Esri.ArcGISRuntime.Properties.Resources.GetString("Method_InternalUseOnly"), "AddView"));
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override void AddView(View child, int index, ViewGroup.LayoutParams @params)
		{
			throw new System.NotSupportedException(String.Format(Esri.ArcGISRuntime.Properties.Resources.GetString("Method_InternalUseOnly"), "AddView"));
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override void AddView(View child, int width, int height)
		{
			throw new System.NotSupportedException(String.Format(Esri.ArcGISRuntime.Properties.Resources.GetString("Method_InternalUseOnly"), "AddView"));
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override void AddView(View child, ViewGroup.LayoutParams @params)
		{
			throw new System.NotSupportedException(String.Format(Esri.ArcGISRuntime.Properties.Resources.GetString("Method_InternalUseOnly"), "AddView"));
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override void RemoveAllViews()
		{
			throw new System.NotSupportedException(String.Format(Esri.ArcGISRuntime.Properties.Resources.GetString("Method_InternalUseOnly"), "RemoveAllViews"));
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override void RemoveView(View view)
		{
			throw new System.NotSupportedException(String.Format(Esri.ArcGISRuntime.Properties.Resources.GetString("Method_InternalUseOnly"), "RemoveView"));
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override void RemoveViewAt(int index)
		{
			throw new System.NotSupportedException(String.Format(Esri.ArcGISRuntime.Properties.Resources.GetString("Method_InternalUseOnly"), "RemoveViewAt"));
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override void RemoveViews(int start, int count)
		{
			throw new System.NotSupportedException(String.Format(Esri.ArcGISRuntime.Properties.Resources.GetString("Method_InternalUseOnly"), "RemoveViews"));
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override void RemoveAllViewsInLayout()
		{
			throw new System.NotSupportedException(String.Format(Esri.ArcGISRuntime.Properties.Resources.GetString("Method_InternalUseOnly"), "RemoveAllViewsInLayout"));
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override void RemoveViewInLayout(View view)
		{
			throw new System.NotSupportedException(String.Format(Esri.ArcGISRuntime.Properties.Resources.GetString("Method_InternalUseOnly"), "RemoveViewInLayout"));
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override void RemoveViewsInLayout(int start, int count)
		{
			throw new System.NotSupportedException(String.Format(Esri.ArcGISRuntime.Properties.Resources.GetString("Method_InternalUseOnly"), "RemoveViewsInLayout"));
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override void BringChildToFront(View child)
		{
			base.BringChildToFront(child);
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override View GetChildAt(int index)
		{
			return base.GetChildAt(index);
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override int IndexOfChild(View child)
		{
			return base.IndexOfChild(child);
		}

		/// <summary>
		/// Internal method on <see cref="ViewGroup"/> that micromanages which children can be focused.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override void AddChildrenForAccessibility(IList<View> children)
		{
			base.AddChildrenForAccessibility(children);
		}

		/// <summary>
		/// Internal method on <see cref="ViewGroup"/> that participates in focusing procedure.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override void RequestChildFocus(View child, View focused)
		{
			base.RequestChildFocus(child, focused);
		}

		/// <summary>
		/// Internal method on <see cref="ViewGroup"/> for child navigation.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override bool RequestChildRectangleOnScreen(View child, Rect rectangle, bool immediate)
		{
			return base.RequestChildRectangleOnScreen(child, rectangle, immediate);
		}

		/// <summary>
		/// Internal method on <see cref="ViewGroup"/> for clearing the focus on the given child.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override void ClearChildFocus(View child)
		{
			base.ClearChildFocus(child);
		}

		/// <summary>
		/// Internal method on <see cref="ViewGroup"/> for clearing disappearing children.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override void ClearDisappearingChildren()
		{
			base.ClearDisappearingChildren();
		}

		/// <summary>
		/// Internal method on <see cref="ViewGroup"/> for drawable states taken from children.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override bool AddStatesFromChildren()
		{
			return base.AddStatesFromChildren();
		}

		/// <summary>
		/// Internal method on <see cref="ViewGroup"/> for updating child Android state.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override void ChildDrawableStateChanged(View child)
		{
			base.ChildDrawableStateChanged(child);
		}

		/// <summary>
		/// Internal method on <see cref="ViewGroup"/> for clipping by the parent.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override bool GetChildVisibleRect(View child, Rect r, Point offset)
		{
			return base.GetChildVisibleRect(child, r, offset);
		}

		/// <summary>
		/// Internal method on <see cref="ViewGroup"/> for states.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override void SetAddStatesFromChildren(bool addsStates)
		{
			base.SetAddStatesFromChildren(addsStates);
		}

		/// <summary>
		/// Internal method on <see cref="ViewGroup"/> for setting clipping in the parent.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override void SetClipChildren(bool clipChildren)
		{
			base.SetClipChildren(clipChildren);
		}

		/// <summary>
		/// Internal method on <see cref="ViewGroup"/> for pressed graphics.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override bool ShouldDelayChildPressedState()
		{
			return base.ShouldDelayChildPressedState();
		}

		/// <summary>
		/// Internal method on <see cref="ViewGroup"/> for contextual menus.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override bool ShowContextMenuForChild(View originalView)
		{
			return base.ShowContextMenuForChild(originalView);
		}

		/// <summary>
		/// Internal method on <see cref="ViewGroup"/> for starting an action mode for a child.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override ActionMode StartActionModeForChild(View originalView, ActionMode.ICallback callback)
		{
			return base.StartActionModeForChild(originalView, callback);
		}

		/// <summary>
		/// Internal method on <see cref="ViewGroup"/> for focusing logic.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override void FocusableViewAvailable(View v)
		{
			base.FocusableViewAvailable(v);
		}

		/// <summary>
		/// Internal method on <see cref="ViewGroup"/> for transparent region requests.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override void RequestTransparentRegion(View child)
		{
			base.RequestTransparentRegion(child);
		}

		/// <summary>
		/// Internal method on <see cref="ViewGroup"/> used for requesting accessibility input.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override bool RequestSendAccessibilityEvent(View child, Android.Views.Accessibility.AccessibilityEvent e)
		{
			return base.RequestSendAccessibilityEvent(child, e);
		}

		/// <summary>
		/// Internal method on <see cref="ViewGroup"/> for Android state changes
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override void RecomputeViewAttributes(View child)
		{
			base.RecomputeViewAttributes(child);
		}

		/// <summary>
		/// Internal method on <see cref="ViewGroup"/> used for requesting accessibility input.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override bool OnRequestSendAccessibilityEvent(View child, Android.Views.Accessibility.AccessibilityEvent e)
		{
			return base.OnRequestSendAccessibilityEvent(child, e);
		}

		/// <summary>
		/// Internal method on <see cref="ViewGroup"/> used for layout transitions.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override void EndViewTransition(View view)
		{
			base.EndViewTransition(view);
		}

		/// <summary>
		/// Internal method on <see cref="ViewGroup"/> for focusing logic.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override View FocusSearch(View focused, [GeneratedEnum] FocusSearchDirection direction)
		{
			return base.FocusSearch(focused, direction);
		}

		/// <summary>
		/// Internal method on <see cref="ViewGroup"/> for invalidation logic.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override IViewParent InvalidateChildInParent(int[] location, Rect dirty)
		{
			return base.InvalidateChildInParent(location, dirty);
		}

		/// <summary>
		/// Internal method on <see cref="ViewGroup"/> used for layout transitions.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override void StartViewTransition(View view)
		{
			base.StartViewTransition(view);
		}

		/// <summary>
		/// Internal method on <see cref="ViewGroup"/> used for layout transitions.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override void UpdateViewLayout(View view, ViewGroup.LayoutParams @params)
		{
			base.UpdateViewLayout(view, @params);
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public override int ChildCount
		{
			get { return base.ChildCount; }
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public override View FocusedChild
		{
			get { return base.FocusedChild; }
		}
		#endregion ViewGroup overrides

		/// <summary>
		/// Gets the initial screen pixel-per-inch density for the device.
		/// </summary>
		internal static float GetInitialDpi()
		{
			var dpi = GetDisplayMetrics()?.Density * 96;
			return dpi ?? 1f;
		}

		internal float GetDpi()
		{
			return GetInitialDpi();
		}

		/// <summary>
		/// Gets the screen scale factor.
		/// </summary>
		/// <returns>
		/// The screen scale factor, or 1 if the display metrics are not available.
		/// </returns>
		internal static double GetScaleFactor()
		{
			return GetDisplayMetrics()?.Density ?? 1f;
		}

		/// <summary>
		/// A new metrics object is filled on each call. The window manager is looked up again if
		/// the static constructor ran before a context existed.
		/// </summary>
		private static DisplayMetrics GetDisplayMetrics()
		{
			DisplayMetrics displayMetrics = new DisplayMetrics();
			if (s_windowManager == null)
				s_windowManager = Android.App.Application.Context?.GetSystemService(Android.Content.Context.WindowService)?.JavaCast<IWindowManager>();
			if (s_windowManager == null)
				return null;
			s_windowManager.DefaultDisplay.GetMetrics(displayMetrics);
			return displayMetrics;
		}

		/// <summary>Starts the per-frame rendering pulse</summary>
		private void StartPulse()
		{
			if (_pulseHandler != null)
				return;

			RunOnUiThread(() =>
			{
				var pulseHandler = _pulseHandler;
				if (pulseHandler == null)
				{
					pulseHandler = _pulseHandler = new TimeAnimator() { RepeatCount = -1 }; //Repeat forever infinite
					pulseHandler.Time += (s, e) => { Pulse(); };
				}

				pulseHandler.CurrentPlayTime = 0; //reset
				pulseHandler.Start();
			});
		}

		/// <summary>Stops the per-frame rendering pulse</summary>
		private void StopPulse()
		{
			// The field is cleared at once, so StartPulse can create a new animator while the old
			// one is still being cancelled on the UI thread.
			var pulseHandler = _pulseHandler;
			_pulseHandler = null;
			if (pulseHandler != null)
				RunOnUiThread(pulseHandler.Cancel);
		}
		/// <summary>
		/// Actions run at once on the main thread; from other threads they are posted to a Handler
		/// on the main looper, created on first use.
		/// </summary>
		private void RunOnUiThread(Action action)
		{
			// If the view is on the main thread already we can do this right away
			if (Context.MainLooper.Thread == Java.Lang.Thread.CurrentThread())
			{
				action();
				return;
			}

			// Create a handler bound to the main looper
			// The handler will be made the first time we attempt to run an action on a background thread
			if (_mainLooperHandler == null)
				_mainLooperHandler = new Handler(Context.MainLooper);
			_mainLooperHandler.Post(action);
		}

		private void Pulse()
		{
			_coreReference.Pulse();
		}

		#endregion Public API surface

		#region Public API

		public CalloutStyle CalloutStyle
		{
			get { return _calloutStyle; }
			set
			{
				if (_calloutStyle != value)
				{
					_calloutStyle = value;
					if (_callout != null)
						_callout.CalloutStyle = value ?? new CalloutStyle(); // We need to update the callout style if we have a callout
					OnPropertyChanged("CalloutStyle");
				}
			}
		}

		#endregion Public API

		#region CoreCallback Overrides

		void ICoreCallback_GeoView_NavigationChanged.NavigationChanged(bool isNavigating)
		{
			// The handler waits 50 ms before reading state. When SetViewpoint triggers the
			// callback, IsNavigating has then dropped back to false, so NavigationCompleted is not
			// missed.
			Action notifyParent = async delegate
			{
				// Slight delay so that isNavigating is back to false if the navigation changed callback was triggered by setting viewpoint.
				await Task.Delay(50);

				bool isNavigationOperationRunning = _coreReference.IsNavigating || _coreReference.IsInteracting;

				// The NavigationCompleted event should only be raised once no user interaction is happening and no animating SetViewpoint navigation operations
				// are running. We also need to ensure that each event that was received from the core only changes our state once.
				if (!isNavigating && !isNavigationOperationRunning)
				{
					EventHandler eventCoreNavCompleted = NavigationCompleted;
					if (eventCoreNavCompleted != null)
						eventCoreNavCompleted(this, EventArgs.Empty);
				}

				// IsNavigating change notices fire only on a real transition of the combined
				// state, so repeated core callbacks with the same state stay silent.
				if (_lastIsNavigatingState != isNavigationOperationRunning)
				{
					OnPropertyChanged("IsNavigating");
					_lastIsNavigatingState = isNavigationOperationRunning;
				}

				// The attribution collapses to one line whenever the user moves the map.
				if (_coreReference.IsInteracting)
					CollapseAttribution();
			};

			RunOnDispatcher(notifyParent);
		}

		void ICoreCallback_GeoView_DrawStatusChanged.DrawStatusChanged(RuntimeCoreNet.GeneratedWrappers.CoreDrawStatus status)
		{
			Action notifyDrawStatus = NotifyDrawStatus;
			RunOnDispatcher(notifyDrawStatus);
		}

		public event EventHandler<DrawStatusChangedEventArgs> DrawStatusChanged;

		public event EventHandler<LayerViewStateChangedEventArgs> LayerViewStateChanged;

		void ICoreCallback_GeoView_LayerViewStateChanged.LayerViewStateChanged(RuntimeCoreNet.GeneratedWrappers.CoreLayer coreLayer, RuntimeCoreNet.GeneratedWrappers.CoreLayerViewState layerViewState)
		{
			// The handler list is captured when the core reports the change. The event is raised
			// only for layers that FindLayerByCoreLayer can map back to a Layer.
			EventHandler<Esri.ArcGISRuntime.Mapping.LayerViewStateChangedEventArgs> handler = LayerViewStateChanged;
			Action notifyLayer = delegate
			{
				if (handler != null)
				{
					Layer layer = FindLayerByCoreLayer(coreLayer);
					if (layer != null)
					{
						var eventArgs = new LayerViewStateChangedEventArgs(layer, LayerViewState.CreateFromCore(layerViewState));
						handler(this, eventArgs);
					}
				}
			};
			RunOnDispatcher(notifyLayer);
		}

		/// <summary>
		/// The cached spatial reference is cleared before notifying, so the SpatialReference getter
		/// rebuilds it from the core on the next read.
		/// </summary>
		void ICoreCallback_GeoView_SpatialReferenceChanged.SpatialReferenceChanged()
		{
			// Clear the last cached spatial reference
			_spatialReference = null;

			// Notify the spatial reference property has been changed
			OnPropertyChanged("SpatialReference");

			// Notify the spatial reference has been changed
			EventHandler closureEventObject = SpatialReferenceChanged;
			Action notifyParent = delegate
			{
				if (closureEventObject != null)
					closureEventObject(this, EventArgs.Empty);
			};
			RunOnDispatcher(notifyParent);
		}

		public event EventHandler SpatialReferenceChanged;

		void ICoreCallback_GeoView_ViewpointChanged.ViewpointChanged()
		{
			RunOnDispatcher(OnRaiseViewpointChanged);
		}

		void ICoreCallback_GeoView_AttributionChanged.AttributionChanged()
		{
			// The attribution text view is updated on the dispatcher because the core callback may
			// arrive on another thread.
			RunOnDispatcher(UpdateAttributionText);
			OnPropertyChanged("AttributionText");
		}

		public event EventHandler ViewpointChanged;

		internal virtual void OnRaiseViewpointChanged()
		{
			if (ViewpointChanged != null)
				ViewpointChanged(this, EventArgs.Empty);

			ArrangeCallout();
		}

		private void RunOnDispatcher(Action action)
		{
			Dispatcher.RunAsyncAction(action, false);
		}

		#endregion CoreCallback Overrides

		/// <summary>
		/// The callout anchor is the tapped point, or the element's point if the tap is off the
		/// map. For polygons and envelopes it stays at the tap when the tap is inside, otherwise it
		/// moves to the nearest coordinate. For multipoints it snaps to the nearest vertex, and for
		/// polylines to the nearest coordinate. Other geometry types show no callout.
		/// </summary>
		public async void ShowCalloutForGeoElement(GeoElement element, PointF tapPosition, CalloutDefinition definition)
		{
			if (element == null)
				throw new ArgumentNullException("element");
			if (definition == null)
				throw new ArgumentNullException("definition");

			// Determine the anchor point. The point may be null if the user tapped the screen off the map/scene.
			MapPoint anchor = (this is MapView) ?
				((MapView)this).ScreenToLocation(tapPosition) : ((SceneView)this).ScreenToBaseSurface(tapPosition);
			if (anchor == null)
			{
				// Use the geometry of the selected element if the tapped location is off screen
				MapPoint anchorPoint = element.Geometry as MapPoint;
				// When the tap is off the map and the element is not a point, there is nothing to
				// anchor to, so no callout is shown.
				if (anchorPoint == null) return;
				anchor = anchorPoint;
			}

			// Use the geometry of the element, or the tapped location if the element has none
			var geometry = element.Geometry ?? anchor;

			// Transform the geometry into the tapped point's space (approximate tap if off screen)
			// (Can't use a mixture of Spherical and Planar)
			if (geometry.SpatialReference == null || anchor.SpatialReference == null)
			{
				if (anchor.SpatialReference != geometry.SpatialReference)
					anchor = new MapPoint(anchor.X, anchor.Y, geometry.SpatialReference);
			}
			else if (geometry.SpatialReference != null && anchor.SpatialReference != null
				&& !geometry.SpatialReference.IsEqual(anchor.SpatialReference))
			{
				geometry = GeometryEngine.Project(geometry, anchor.SpatialReference);
			}

			// Choose the point on the extent
			MapPoint touchMapPointEx = geometry as MapPoint;
			if (touchMapPointEx != null)
			{
				anchor = touchMapPointEx; //If its a mappoint then use exact location
			}
			else if (geometry is Polygon || geometry is Envelope)
			{
				if (GeometryEngine.Within(anchor, geometry))
				{
					//Tapped in middle of polygon so display callout there
					anchor = anchor;
				}
				else
				{
					//All other results show it at the nearest coordinate
					anchor = GeometryEngine.NearestCoordinate(geometry, anchor).Coordinate;
				}
			}
			else if (element.Geometry is Multipoint)
			{
				//Multipoint is exact location
				anchor = GeometryEngine.NearestVertex(geometry, anchor).Coordinate;
			}
			else if (element.Geometry is Polyline)
			{
				//Tapped off polyline so display callout at nearest coordinate
				anchor = GeometryEngine.NearestCoordinate(geometry, anchor).Coordinate;
			}
			else
			{
				return; //Hit some other type that we can't make a callout for
			}

			// Use the element's symbol as the callout icon if the definition has none
			if (definition.Icon == null)
			{
				Symbol symbol = null;
				if (element is Feature)
				{
					var feature = (Feature)element;
					symbol = feature.FeatureTable?.FeatureLayer?.Renderer?.GetSymbol(feature, true);
				}
				else if (element is Graphic)
				{
					var graphic = (Graphic)element;
					symbol = graphic.Symbol ?? graphic.GraphicsOverlay?.Renderer?.GetSymbol(element, true);
				}

				if (symbol != null)
					await definition.SetIconFromSymbolAsync(symbol, GetDpi());
			}

			// Call the Show callout with the anchor
			ShowCalloutAt(anchor, definition);
		}

		public void ShowCalloutAt(MapPoint location, CalloutDefinition definition)
		{
			if (location == null)
				throw new ArgumentNullException("location");
			if (definition == null)
				throw new ArgumentNullException("definition");

			View calloutContents = GenerateCalloutContents(definition);
			ShowCalloutAtInternal(location, calloutContents, new PointF((float)definition.LeaderOffsetX, (float)definition.LeaderOffsetY));
		}

		public void ShowCalloutAt(MapPoint location, View calloutContent, PointF leaderOffset = null)
		{
			if (location == null)
				throw new ArgumentNullException("location");
			if (calloutContent == null)
				throw new ArgumentNullException("calloutContent");

			ShowCalloutAtInternal(location, calloutContent, leaderOffset);
		}

		public void DismissCallout()
		{
			DismissCalloutInternal();
		}
		public bool IsCalloutVisible
		{
			get { return IsCalloutVisibleInternal; }
		}

		public async Task<RuntimeImage> ExportImageAsync()
		{
			// The exported image is marked so that its byte order is flipped when read.
			RuntimeImage image = RuntimeImage.CreateFromCore(await _coreReference.ExportImageAsync().AsTask<CoreImage>(), GetDpi());
			image.FlipByteOrder = true;
			return image;
		}

		public Viewpoint GetCurrentViewpoint(ViewpointType viewpointType)
		{
			CoreViewpoint coreViewpoint = this._coreReference.GetCurrentViewpoint(viewpointType);
			if (coreViewpoint != null)
				return Viewpoint.CreateFromCore(coreViewpoint);

			return null;
		}

		/// <summary>
		/// Any running flick is stopped before the new viewpoint is applied, so it cannot drag the
		/// view away afterwards.
		/// </summary>
		internal virtual Task<bool> SetViewpoint_Internal(Func<CoreTask> setViewpointAction)
		{
			// Cancel flick zoom when using SetViewpoint without animation
			var dih = DeviceInteractionHandler;
			if (dih != null)
				dih.CancelFlick();

			return setViewpointAction().AsTask<bool>();
		}

		public void SetViewpoint(Viewpoint viewpoint)
		{
			if (viewpoint == null)
				throw new ArgumentNullException("viewpoint");
			this._coreReference.SetViewpoint(viewpoint.CoreViewpoint);
		}

		public Task<bool> SetViewpointAsync(Viewpoint viewpoint)
		{
			if (viewpoint == null)
				throw new ArgumentNullException("viewpoint");

			return SetViewpoint_Internal(() => { return _coreReference.SetViewpointAsync(viewpoint.CoreViewpoint); });
		}

		public Task<bool> SetViewpointAsync(Viewpoint viewpoint, TimeSpan duration)
		{
			if (viewpoint == null)
				throw new ArgumentNullException("viewpoint");

			return SetViewpoint_Internal(() => { return _coreReference.SetViewpointAsync(viewpoint.CoreViewpoint, (float)duration.TotalSeconds); });
		}

		public Task<bool> SetBookmarkAsync(Bookmark bookmark)
		{
			if (bookmark == null)
				throw new ArgumentNullException("bookmark");

			return SetViewpoint_Internal(() => { return _coreReference.SetBookmarkAsync(bookmark.CoreBookmark); });
		}

		public LayerViewState GetLayerViewState(Layer layer)
		{
			CoreLayer coreLayer = layer?.CoreLayer;
			CoreLayerViewState lvs = this._coreReference.GetLayerViewState(coreLayer);

			if (lvs != null)
				return LayerViewState.CreateFromCore(lvs);

			return null;
		}

		public async Task<IdentifyGraphicsOverlayResult> IdentifyGraphicsOverlayAsync(GraphicsOverlay graphicsOverlay, PointF screenPoint, double tolerance, bool returnPopupsOnly)
		{
			if (graphicsOverlay == null)
				throw new ArgumentNullException("graphicsOverlay");

			return IdentifyGraphicsOverlayResult.CreateFromCore(
				await _coreReference.IdentifyGraphicsOverlay(graphicsOverlay.CoreGraphicsOverlay,
				TransformToDrawSurface(screenPoint), tolerance, returnPopupsOnly).AsTask<CoreIdentifyGraphicsOverlayResult>().ConfigureAwait(false) as CoreIdentifyGraphicsOverlayResult);
		}

		public async Task<IdentifyGraphicsOverlayResult> IdentifyGraphicsOverlayAsync(GraphicsOverlay graphicsOverlay, PointF screenPoint, double tolerance, bool returnPopupsOnly, long maximumResults)
		{
			if (graphicsOverlay == null)
				throw new ArgumentNullException("graphicsOverlay");

			return IdentifyGraphicsOverlayResult.CreateFromCore(
				await _coreReference.IdentifyGraphicsOverlay(graphicsOverlay.CoreGraphicsOverlay,
				TransformToDrawSurface(screenPoint), tolerance, returnPopupsOnly, (int)maximumResults).AsTask<CoreIdentifyGraphicsOverlayResult>().ConfigureAwait(false) as CoreIdentifyGraphicsOverlayResult);
		}

		public async Task<IReadOnlyList<IdentifyGraphicsOverlayResult>> IdentifyGraphicsOverlaysAsync(PointF screenPoint, double tolerance, bool returnPopupsOnly)
		{
			return new IdentifyGraphicsOverlayResultList(await _coreReference.IdentifyGraphicsOverlays(TransformToDrawSurface(screenPoint), tolerance, returnPopupsOnly).AsTask<CoreArray>().ConfigureAwait(false));
		}

		public async Task<IReadOnlyList<IdentifyGraphicsOverlayResult>> IdentifyGraphicsOverlaysAsync(PointF screenPoint, double tolerance, bool returnPopupsOnly, long maximumResultsPerOverlay)
		{
			return new IdentifyGraphicsOverlayResultList(await _coreReference.IdentifyGraphicsOverlays(TransformToDrawSurface(screenPoint), tolerance, returnPopupsOnly, (int)maximumResultsPerOverlay).AsTask<CoreArray>().ConfigureAwait(false));
		}

		public Task<IdentifyLayerResult> IdentifyLayerAsync(Layer layer, PointF screenPoint, double tolerance, bool returnPopupsOnly)
		{
			return IdentifyLayerInternal(layer, screenPoint, tolerance, returnPopupsOnly, CancellationToken.None);
		}

		public Task<IdentifyLayerResult> IdentifyLayerAsync(Layer layer, PointF screenPoint, double tolerance, bool returnPopupsOnly, CancellationToken cancellationToken)
		{
			return IdentifyLayerInternal(layer, screenPoint, tolerance, returnPopupsOnly, cancellationToken);
		}

		private async Task<IdentifyLayerResult> IdentifyLayerInternal(Layer layer, PointF screenPoint, double tolerance, bool returnPopupsOnly, CancellationToken cancellationToken)
		{
			return IdentifyLayerResult.CreateFromCore(
				await _coreReference.IdentifyLayer(layer?.CoreLayer, TransformToDrawSurface(screenPoint), tolerance, returnPopupsOnly).
							AsTask<CoreIdentifyLayerResult>(cancellationToken).ConfigureAwait(false) as CoreIdentifyLayerResult);
		}

		public Task<IdentifyLayerResult> IdentifyLayerAsync(Layer layer, PointF screenPoint, double tolerance, bool returnPopupsOnly, long maximumResults)
		{
			return IdentifyLayerInternal(layer, screenPoint, tolerance, returnPopupsOnly, maximumResults, CancellationToken.None);
		}

		public Task<IdentifyLayerResult> IdentifyLayerAsync(Layer layer, PointF screenPoint, double tolerance, bool returnPopupsOnly, long maximumResults, CancellationToken cancellationToken)
		{
			return IdentifyLayerInternal(layer, screenPoint, tolerance, returnPopupsOnly, maximumResults, cancellationToken);
		}

		private async Task<IdentifyLayerResult> IdentifyLayerInternal(Layer layer, PointF screenPoint, double tolerance, bool returnPopupsOnly, long maximumResults, CancellationToken cancellationToken)
		{
			return IdentifyLayerResult.CreateFromCore(
				await _coreReference.IdentifyLayer(layer?.CoreLayer, TransformToDrawSurface(screenPoint), tolerance, returnPopupsOnly, (int)maximumResults).
							AsTask<CoreIdentifyLayerResult>(cancellationToken).ConfigureAwait(false) as CoreIdentifyLayerResult);
		}

		public Task<IReadOnlyList<IdentifyLayerResult>> IdentifyLayersAsync(PointF screenPoint, double tolerance, bool returnPopupsOnly)
		{
			return IdentifyLayersInternal(screenPoint, tolerance, returnPopupsOnly, CancellationToken.None);
		}

		public Task<IReadOnlyList<IdentifyLayerResult>> IdentifyLayersAsync(PointF screenPoint, double tolerance, bool returnPopupsOnly, CancellationToken cancellationToken)
		{
			return IdentifyLayersInternal(screenPoint, tolerance, returnPopupsOnly, cancellationToken);
		}

		private async Task<IReadOnlyList<IdentifyLayerResult>> IdentifyLayersInternal(PointF screenPoint, double tolerance, bool returnPopupsOnly, CancellationToken cancellationToken)
		{
			return new IdentifyLayerResultList(await _coreReference.IdentifyLayers(TransformToDrawSurface(screenPoint), tolerance, returnPopupsOnly).AsTask<CoreArray>(cancellationToken).ConfigureAwait(false));
		}

		public Task<IReadOnlyList<IdentifyLayerResult>> IdentifyLayersAsync(PointF screenPoint, double tolerance, bool returnPopupsOnly, long maximumResultsPerLayer)
		{
			return IdentifyLayersInternal(screenPoint, tolerance, returnPopupsOnly, maximumResultsPerLayer, CancellationToken.None);
		}

		public Task<IReadOnlyList<IdentifyLayerResult>> IdentifyLayersAsync(PointF screenPoint, double tolerance, bool returnPopupsOnly, long maximumResultsPerLayer, CancellationToken cancellationToken)
		{
			return IdentifyLayersInternal(screenPoint, tolerance, returnPopupsOnly, maximumResultsPerLayer, cancellationToken);
		}

		private async Task<IReadOnlyList<IdentifyLayerResult>> IdentifyLayersInternal(PointF screenPoint, double tolerance, bool returnPopupsOnly, long maximumResultsPerLayer, CancellationToken cancellationToken)
		{
			return new IdentifyLayerResultList(await _coreReference.IdentifyLayers(TransformToDrawSurface(screenPoint), tolerance, returnPopupsOnly, (int)maximumResultsPerLayer).AsTask<CoreArray>(cancellationToken).ConfigureAwait(false));
		}

		internal CoreCoordinate2D TransformToDrawSurface(PointF p)
		{
			return TransformToDrawSurface(p.X, p.Y);
		}

		internal CoreCoordinate2D TransformToDrawSurface(double x, double y)
		{
			return new CoreCoordinate2D() { X = x, Y = y };
		}

		internal PointF TransformFromDrawSurface(CoreCoordinate2D corePoint)
		{
			return new PointF((float)corePoint.X, (float)corePoint.Y);
		}

		private UserInteractionHandler CreateInteractionHandler()
		{
			return new AndroidDeviceInteractionHandler(this, this.Context);
		}

		internal virtual bool OnGeoViewTapped(PointF screenLocation, DeviceIndependentPointingDevice device)
		{
			CollapseAttribution();

			// Raise internal and external events
			if (this.GeoViewTapped != null || this._geoViewTapped != null)
			{
				MapPoint mapLocation = ScreenToLocationInternal(screenLocation);
				GeoViewInputEventArgs args = new GeoViewInputEventArgs(screenLocation, mapLocation, device);

				if (this.GeoViewTapped != null)
					this.GeoViewTapped(this, args);

				if (!args.Handled && this._geoViewTapped != null)
					this._geoViewTapped(this, args);

				return args.Handled;
			}

			return false;
		}

		internal virtual bool OnGeoViewDoubleTapped(PointF screenLocation, DeviceIndependentPointingDevice device)
		{
			// Raise internal and external events
			if (this.GeoViewDoubleTapped != null || this._geoViewDoubleTapped != null)
			{
				MapPoint mapLocation = ScreenToLocationInternal(screenLocation);
				GeoViewInputEventArgs args = new GeoViewInputEventArgs(screenLocation, mapLocation, device);

				if (this.GeoViewDoubleTapped != null)
					this.GeoViewDoubleTapped(this, args);

				if (!args.Handled && this._geoViewDoubleTapped != null)
					this._geoViewDoubleTapped(this, args);

				return args.Handled;
			}

			return false;
		}

		internal virtual bool OnGeoViewHolding(PointF screenLocation, DeviceIndependentPointingDevice device)
		{
			// Raise internal and external events
			if (this.GeoViewHolding != null)
			{
				MapPoint mapLocation = ScreenToLocationInternal(screenLocation);
				GeoViewInputEventArgs args = new GeoViewInputEventArgs(screenLocation, mapLocation, device);

				this.GeoViewHolding(this, args);

				return args.Handled;
			}

			return false;
		}

		internal virtual bool OnGeoViewPointerDown()
		{
			return false;
		}

		internal virtual bool OnGeoViewKeyDown(string keyName, bool isRepeat, TimeSpan totalDuration, TimeSpan timeSinceLastRepeat, out bool startTracking)
		{
			return startTracking = false;
		}

		internal void OnGeoViewTouchDown()
		{
			CollapseAttribution();
		}

		internal virtual bool OnGeoViewKeyUp(string keyName)
		{
			return false;
		}

		/// <summary>
		/// A SceneView maps the point onto the base surface. Any other subclass is not supported
		/// here.
		/// </summary>
		private MapPoint ScreenToLocationInternal(PointF screenLocation)
		{
			if (this is MapView)
				return ((MapView)this).ScreenToLocation(screenLocation);
			else if (this is SceneView)
				return ((SceneView)this).ScreenToBaseSurface(screenLocation);
			else
				throw new NotImplementedException();
		}

		internal virtual bool OnGeoViewHoldEnded(PointF screenLocation, DeviceIndependentPointingDevice device)
		{
			return false;
		}

		internal virtual bool OnGeoViewPointerWheel(PointF screenLocation, double rollAmount, DeviceIndependentPointingDevice device)
		{
			return false;
		}

		internal virtual bool OnGeoViewManipulationDelta(PointF origin, PointF screenLocation, double translateX, double translateY, double scale, double rotation, bool isFlick, DeviceIndependentPointingDevice device)
		{
			return false;
		}

		internal virtual void OnGeoViewManipulationComplete(PointF screenLocation, DeviceIndependentPointingDevice device)
		{ }

		internal virtual bool OnGeoViewTwoFingerTap(PointF screenLocation)
		{
			return false;
		}

		public event EventHandler<GeoViewInputEventArgs> GeoViewTapped;

		public event EventHandler<GeoViewInputEventArgs> GeoViewDoubleTapped;

		public event EventHandler<GeoViewInputEventArgs> GeoViewHolding;

		internal event EventHandler<GeoViewInputEventArgs> DragCompleted;

		/// <summary>
		/// This follows the same order as taps: the internal event first, then the IGeoView
		/// handlers only if it was not handled.
		/// </summary>
		internal void RaiseDragCompleted(GeoViewInputEventArgs eventArgs)
		{
			var h = DragCompleted;
			if (h != null)
				h(this, eventArgs);

			if (!eventArgs.Handled)
			{
				var eh = _geoViewDragCompleted;
				if (eh != null)
					eh(this, eventArgs);
			}
		}

		#region IGeoView implementations

		event EventHandler<IGeoViewInputEventArgs> _geoViewDoubleTapped;
		event EventHandler<IGeoViewInputEventArgs> IGeoView.GeoViewDoubleTapped
		{
			add { _geoViewDoubleTapped += value; }
			remove { _geoViewDoubleTapped -= value; }
		}

		event EventHandler<IGeoViewInputEventArgs> _geoViewTapped;
		event EventHandler<IGeoViewInputEventArgs> IGeoView.GeoViewTapped
		{
			add { _geoViewTapped += value; }
			remove { _geoViewTapped -= value; }
		}

		event EventHandler<IGeoViewInputEventArgs> _geoViewDragCompleted;
		event EventHandler<IGeoViewInputEventArgs> IGeoView.DragCompleted
		{
			add { _geoViewDragCompleted += value; }
			remove { _geoViewDragCompleted -= value; }
		}

		#endregion IGeoView implementations

		private bool _initializingDependencyProperties;

		#region Internal Dependency Properties

		/// <summary>
		/// Gets or sets the collection of graphic overlays used by the view
		/// </summary>
		public Esri.ArcGISRuntime.UI.GraphicsOverlayCollection GraphicsOverlays
		{
			get { return _graphicsOverlays; }
			set
			{
				if (_graphicsOverlays != value)
				{
					var oldValue = _graphicsOverlays;
					_graphicsOverlays = value;
					OnGraphicsOverlaysPropertyChanged(this, value, oldValue);
				}
			}
		}

		private static void OnGraphicsOverlaysPropertyChanged(GeoView geoView, Esri.ArcGISRuntime.UI.GraphicsOverlayCollection newGraphicsOverlays, Esri.ArcGISRuntime.UI.GraphicsOverlayCollection oldGraphicsOverlays)
		{
			if (DesignTime.IsDesignMode)
				return;

			// During initialization the collection came from the core, so it is not assigned back.
			// Otherwise the core is set to the new collection, or to null when the value is null.
			if (!geoView._initializingDependencyProperties)
				geoView.CoreGeoView.GraphicsOverlays = (newGraphicsOverlays != null) ? newGraphicsOverlays.CoreReference : null;

			geoView.OnPropertyChanged("GraphicsOverlays");
		}

		private void InitializeDependencyProperties()
		{
			// Retreive GeoView information from core
			this._initializingDependencyProperties = true;
			GraphicsOverlayCollection coreGraphicsOverlays = GraphicsOverlayCollection.CreateFromCore(_coreReference.GraphicsOverlays, SynchronizationContext.Current);
			// If the core has no overlay collection, an empty managed one is created so the
			// GraphicsOverlays getter never returns null after initialization.
			this.GraphicsOverlays = coreGraphicsOverlays ?? new Esri.ArcGISRuntime.UI.GraphicsOverlayCollection();
			this.SelectionProperties = SelectionProperties.CreateFromCore(_coreReference.SelectionProperties);
			this._initializingDependencyProperties = false;
		}

		private bool _lazySketchOverlayInitialized;
		private GraphicsOverlay _lazySketchOverlay;

		internal GraphicsOverlay SketchOverlay
		{
			// The sketch overlay wrapper is created from the core on first read, under _thisLock,
			// and then cached.
			get { return LazyInitializer.EnsureInitialized(ref _lazySketchOverlay, ref _lazySketchOverlayInitialized, ref _thisLock, () => GraphicsOverlay.CreateFromCore(_coreReference.SketchOverlay)); }
			// Setting the overlay marks it as initialized, so a null value stays null instead of
			// being rebuilt from the core on the next read.
			set { lock (_thisLock) { _coreReference.SketchOverlay = (value != null) ? value.CoreGraphicsOverlay : null; _lazySketchOverlay = value; _lazySketchOverlayInitialized = true; } }
		}

		/// <summary>
		/// This drops the cached wrapper so the next read of SketchOverlay builds a new one from
		/// the core's current sketch overlay.
		/// </summary>
		internal void RefreshSketchOverlay()
		{
			lock (_thisLock)
			{
				_lazySketchOverlay = null;
				_lazySketchOverlayInitialized = false;
			}
		}

		#endregion Internal Dependency Properties

		#region INotifyPropertyChanged Implementation

		private PropertyChangedEventHandler _propertyChanged;

		event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
		{
			add { this._propertyChanged += value; }
			remove { this._propertyChanged -= value; }
		}

		/// <summary>Event meant to invoke registered implicit handlers' delegates</summary>
		/// <param name="propertyName">The name of the Property that has changed</param>
		internal void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			// The handler list is captured at call time. Handlers added before the posted action
			// runs are not called for this change.
			PropertyChangedEventHandler closureEventObject = _propertyChanged;
			Action notifyParent = delegate
			{
				var eh = closureEventObject;
				if (eh == null) return;
				eh(this, new PropertyChangedEventArgs(propertyName));
			};
			RunOnDispatcher(notifyParent);
		}

		#endregion INotifyPropertyChanged Implementation

		public bool IsAttributionTextVisible
		{
			get { return _coreReference.IsAttributionTextVisible; }
			set 
			{
				_coreReference.IsAttributionTextVisible = value;
				ApplyAttributionVisibilityToView();
				OnPropertyChanged("IsAttributionTextVisible");
			}
		}

		public string AttributionText
		{
			get { return CoreGeoView.AttributionText; }
		}

		private SpatialReference _spatialReference;

		/// <summary>Gets the default spatial reference of the geo view</summary>
		public SpatialReference SpatialReference
		{
			get
			{
				// Check for cached value
				if (_spatialReference == null && _coreReference.SpatialReference != null)
					_spatialReference = SpatialReference.CreateFromCore(_coreReference.SpatialReference);
				return _spatialReference;
			}
		}

		public bool IsWrapAroundEnabled
		{
			get { return _coreReference.IsWrapAroundEnabled; }
		}

		public bool IsNavigating
		{
			get { return _coreReference.IsNavigating || _coreReference.IsInteracting; }
		}

		public event EventHandler NavigationCompleted;

		public DrawStatus DrawStatus
		{
			get { return _coreReference.DrawStatus; }
		}

		private int _viewInsetsLeft;
		private int _viewInsetsTop;
		private int _viewInsetsRight;
		private int _viewInsetsBottom;

		public void SetViewInsets(int left, int top, int right, int bottom)
		{
			_viewInsetsLeft = left;
			_viewInsetsTop = top;
			_viewInsetsRight = right;
			_viewInsetsBottom = bottom;
			UpdateViewInsets();
		}

		/// <summary>
		/// Gets the inset on the left side of the view.
		/// </summary>
		public int ViewInsetsLeft { get { return _viewInsetsLeft; } }
		/// <summary>
		/// Gets the inset on the top side of the view.
		/// </summary>
		public int ViewInsetsTop { get { return _viewInsetsTop; } }
		/// <summary>
		/// Gets the inset on the right side of the view.
		/// </summary>
		public int ViewInsetsRight { get { return _viewInsetsRight; } }
		/// <summary>
		/// Gets the inset on the bottom side of the view.
		/// </summary>
		public int ViewInsetsBottom { get { return _viewInsetsBottom; } }

		private void UpdateViewInsets()
		{
			// Get device scale
			double scale = GetScaleFactor();

			// The insets are given in pixels and converted to dp for the core. For example, 60 px
			// at density 3 is 20 dp. Negative values are clamped to 0.
			double leftIndp = _viewInsetsLeft / scale;
			double topIndp = _viewInsetsTop / scale;
			double rightIndp = _viewInsetsRight / scale;
			double bottomIndp = _viewInsetsBottom / scale;

			if (_attributionView != null)
				_attributionView.SetPadding(_viewInsetsLeft, 0, _viewInsetsRight, _viewInsetsBottom);

			CoreInsets viewpointInsets = new CoreInsets(
				left: Math.Max(0.0, leftIndp),
				right: Math.Max(0.0, rightIndp),
				top: Math.Max(0.0, topIndp),
				bottom: Math.Max(0.0, GetAttributionHeight() + bottomIndp));

			if (CoreGeoView is CoreMapView)
				((CoreMapView) CoreGeoView).ViewInsets = viewpointInsets;
		}

		private double GetAttributionHeight()
		{
			if (IsAttributionTextVisible)
			{
				// The label height is converted to dp and added to the bottom inset, so the
				// viewpoint is kept clear of the attribution strip.
				return (_poweredByEsriTextView?.Height ?? 0) / GetScaleFactor();
			}

			return 0;
		}

		private TimeExtent _lazyTimeExtent;
		private bool _lazyTimeExtentInitialized;

		/// <summary>
		/// Gets or sets the extent of time visible on the view.
		/// </summary>
		public TimeExtent TimeExtent
		{
			// TimeExtent is cached the same way. Once it is set, including to null, the getter
			// returns the cached value and does not read the core again.
			get { return LazyInitializer.EnsureInitialized(ref _lazyTimeExtent, ref _lazyTimeExtentInitialized, ref _thisLock, () => TimeExtent.CreateFromCore(_coreReference.TimeExtent)); }
			set { lock (_thisLock) { _coreReference.TimeExtent = (value != null) ? value.CoreTimeExtent : null; _lazyTimeExtent = value; _lazyTimeExtentInitialized = true; } OnPropertyChanged("TimeExtent"); }
		}

		private SelectionProperties _lazySelectionProperties;
		private bool _lazySelectionPropertiesInitialized;

		/// <summary>
		/// Gets or sets the collection of selection properties.
		/// </summary>
		public SelectionProperties SelectionProperties
		{
			get { return LazyInitializer.EnsureInitialized(ref _lazySelectionProperties, ref _lazySelectionPropertiesInitialized, ref _thisLock, () => SelectionProperties.CreateFromCore(CoreGeoView.SelectionProperties)); }
			// The core is written only outside initialization. The cached value is always updated,
			// and a change notice is raised even if the value is unchanged.
			set { lock (_thisLock) { if (!_initializingDependencyProperties) { CoreGeoView.SelectionProperties = (value == null) ? null : value.CoreSelectionProperties; } _lazySelectionProperties = value; _lazySelectionPropertiesInitialized = true; } OnPropertyChanged("SelectionProperties"); }
		}

		internal CoreDevice CoreDevice { get; private set; }

		/// <summary>
		/// Resizes are debounced by 0.2 s because a resize produces many surface changes in a row;
		/// only the last size in a burst reaches the core view. The very first size, from 0x0 with
		/// no timer pending, is applied at once so the view can draw without waiting.
		/// </summary>
		internal void OnSurfaceSizeChanged(double oldWidth, double oldHeight, double newWidth, double newHeight, Action notifyResizeCompleteCallback = null)
		{
			// On the first size change, with no pending resize, apply the new size right away.
			if (oldWidth == 0 && oldHeight == 0 && _resizeDelayTimer == null)
			{
				ResizeSurface(newWidth, newHeight);
				return;
			}

			// Handle re-entrancy by resetting the timer.
			// Note: _resizeDelayTimer = null is important because we need arbitrary depth re-entrancy.
			if (_resizeDelayTimer != null)
			{
				// A pending timer is stopped and cleared before recursing, so the recursive call
				// falls through to create a fresh timer. Leaving the field set would make the
				// recursion repeat forever.
				_resizeDelayTimer.Stop();
				_resizeDelayTimer = null;

				OnSurfaceSizeChanged(oldWidth, oldHeight, newWidth, newHeight, notifyResizeCompleteCallback);
				return;
			}

			// Setup small delay before updating the view as there are many surface changes while resizing
			_resizeDelayTimer = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(0.2) };
			_resizeDelayTimer.Tick += (s, t) =>
			{
				// The tick clears the field before resizing, so a size change raised during
				// ResizeSurface starts a new debounce instead of stopping this one.
				if (_resizeDelayTimer != null)
					_resizeDelayTimer.Stop();
				_resizeDelayTimer = null;

				ResizeSurface(newWidth, newHeight);

				if (notifyResizeCompleteCallback != null)
					notifyResizeCompleteCallback();
			};
			_resizeDelayTimer.Start();
		}

		private void ResizeSurface(double width, double height)
		{
			// A zero width or height is never passed to the core view. The previous size stays in
			// effect until a non-empty size arrives.
			if (width == 0 || height == 0)
				return;

			// The scale factor is fixed at 1, so the surface size is passed through in raw pixels.
			// Screen density reaches the core only through SetScreenScale below.
			double scaleFactor = 1;
			int iw = (int)(width * scaleFactor);
			int ih = (int)(height * scaleFactor);

			Size size = GetCoreViewSize();
			// The core is resized only when the size differs or is still empty. Repeated layout
			// passes with the same size then do not reset the view.
			if (size == Size.Empty || iw != size.Width || ih != size.Height)
			{
				_coreReference.SetScreenScale((float)GetScaleFactor());
				ResizeCoreView(iw, ih);
				OnSizeAppliedToCoreView();
			}
		}

		/// <summary>
		/// Gets a value indicating whether or not the core view has been initialized with a valid size.
		/// </summary>
		internal bool CoreViewHasSize { get; private set; }

		/// <summary>
		/// This marks the core view as sized and calls HasValidSize on it. It runs after every size
		/// applied by ResizeSurface.
		/// </summary>
		internal virtual void OnSizeAppliedToCoreView()
		{
			CoreViewHasSize = true;
			_coreReference.HasValidSize();
		}

		internal virtual void OnLoaded()
		{
			StartRendering();
		}

		internal virtual void OnUnloaded()
		{
			StopRendering();
		}

		internal void StopRendering()
		{
			StopPulse();

			// The view is paused only once a device exists and it is not already paused, and GPU
			// resources are left unchanged.
			if (CoreGeoView != null && !CoreGeoView.IsPaused() && CoreDevice != null)
				CoreGeoView.Pause(CoreDevice, CoreGraphicsHardwareResources.Unchanged);
		}

		internal void StartRendering()
		{
			if (CoreGeoView != null && CoreGeoView.IsPaused() && CoreDevice != null)
				CoreGeoView.Resume(CoreDevice);

			// The pulse starts only once a device exists and manual rendering is off. In manual
			// mode, frames come from RenderFrame.
			if (CoreDevice != null && !IsManualRendering)
				StartPulse();
		}

		private bool _isManualRendering;

		/// <summary>Gets or sets the value that determines whether the GeoView renders
		/// itself or if it should be rendered externally.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected bool IsManualRendering
		{
			get { return _isManualRendering; }
			set
			{
				if (IsManualRendering != value)
				{
					_isManualRendering = value;

					if (CoreDevice != null)
					{
						if (value)
							StopPulse();
						else
							StartPulse();
					}
				}
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		protected void RenderFrame()
		{
			// Frames may be drawn on demand only in manual rendering mode, so they never race the
			// automatic pulse.
			if (!IsManualRendering)
				throw new InvalidOperationException("View is not in manual rendering mode");

			Pulse();
		}

		/// <summary>
		/// Determines is the draw status has changed and notifies listeners.
		/// </summary>
		private void NotifyDrawStatus()
		{
			// The core draw status is read without caching and compared with the last value seen.
			// Listeners hear only real changes, even if the core reports the same status twice.
			RuntimeCoreNet.GeneratedWrappers.CoreDrawStatus draw = _coreReference.DrawStatus; // Uncached value, is it changed?
			if (draw != _lastDrawStatus)
			{
				// Update with new draw state
				_lastDrawStatus = draw;

				// Notify internal property listeners
				var closurePropertyChangedEvent = _propertyChanged;
				// This raises the PropertyChanged handler directly instead of through
				// OnPropertyChanged, because it already runs on the dispatcher.
				if (closurePropertyChangedEvent != null) closurePropertyChangedEvent(this, new PropertyChangedEventArgs("DrawStatus"));

				// Notify external listeners
				EventHandler<Esri.ArcGISRuntime.UI.DrawStatusChangedEventArgs> closureEvent = DrawStatusChanged;
				if (closureEvent != null)
					closureEvent(this, new DrawStatusChangedEventArgs(draw));
			}
		}
	}
}
