/*
 * Hosts the main map screen. The constructor registers the map view and this page with
 * ApplicationManager, subscribes to three global events and starts with the tool panel closed.
 * Both the tool-change and button-state events recompute each tool button's selected flag from
 * ApplicationManager.MainMapPage's active tool text. The download event starts or stops the
 * download image animation. SetToolPanelState builds animations for the first grid column's width,
 * the visible panel child's opacity and the arrow's rotation, then commits either the open or the
 * close set on the master grid.
 */
using CyroRex.Components;
using CyroRex.Events;
using CyroRex.Extensions;
using CyroRex.Utils;

using Esri.ArcGISRuntime.UI;

using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using static CyroRex.Components.EFEnums;

namespace CyroRex
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MapPage : ContentPage
	{
		/// <summary>
		/// Starts true so that the constructor's Close call runs the close animation instead of
		/// returning early.
		/// </summary>
		private bool m_ToolPanelOpen = true;
		/// <summary>
		/// Full panel width, read from the column definition while this is still 0 and then reused
		/// as the open target and the close start.
		/// </summary>
		double m_ToolPanelWidth = 0;

		/// <summary>
		/// Last animation state applied, so repeated events with the same value leave the image
		/// untouched.
		/// </summary>
		bool m_DownloadAnimationRunning = false;

		public MapPage()
		{
			NavigationPage.SetHasNavigationBar(this, false);

			InitializeComponent();

			ApplicationManager.MainMapView = this.efMapView;
			ApplicationManager.Parent = this;
			EFEventManager.evToggleDownloadAnimation += EFEventManager_evToggleDownloadAnimation;
			EFEventManager.evMapToolChanged += EFEventManager_evMapToolChanged;
			EFEventManager.evToggleButtonStates += EFEventManager_evSetActiveToolButtonBasedOnActiveToolText;
			
			this.SetToolPanelState(ToolPanelState.Close);
		}

		private void EFEventManager_evSetActiveToolButtonBasedOnActiveToolText(object sender, EventArgs e)
		{
			ToggleButtons();
		}

		private void EFEventManager_evMapToolChanged(object sender, EFMapToolChangedEventArgs e)
		{
			ToggleButtons();
		}

		private static void ToggleButtons()
		{
			foreach (ToolButtonControl tb in ApplicationManager.AppToolButtonControls)
			{
				// A button is selected only when its enum description exactly equals the active
				// tool text, and the same pass deselects every button that does not match.
				if (ApplicationManager.MainMapPage.ActiveToolText == tb.ToolTypeEnum.GetDescription())
				{
					tb.IsSelected = true;
				}
				else
				{
					tb.IsSelected = false;
				}
			}
		}

		private void EFEventManager_evToggleDownloadAnimation(object sender, DownloadAnimationToggledEventArgs e)
		{
			if(this.m_DownloadAnimationRunning != e.IsAnimating)
			{
				this.m_DownloadAnimationRunning = e.IsAnimating;
				if (e.IsAnimating)
				{
					this.imgDownloadTool.IsAnimating = true;
				}
				else
				{
					this.imgDownloadTool.IsAnimating = false;
				}
			}
		}

		private void ToolPanelTapped(object sender, System.EventArgs args)
		{
			this.SetToolPanelState(EFEnums.ToolPanelState.Toggle);
        }

		protected override bool OnBackButtonPressed()
		{
			EFUtils.CloseApplication();
			// Returning true marks the back press as handled, so default navigation does not also
			// run.
			return true;
		}

		protected override void OnAppearing()
		{
			// Rotation is disabled by assigning a new options object rather than changing the map
			// view's current one.
			Device.BeginInvokeOnMainThread(() =>
			{
				// Hide the attribution
				this.efMapView.IsAttributionTextVisible = false;

				// Disable rotation
				var interactionOptions = new MapViewInteractionOptions();
				interactionOptions.IsRotateEnabled = false;
				this.efMapView.InteractionOptions = interactionOptions;
			});
		}

		public void SetToolPanelState(EFEnums.ToolPanelState tpState)
		{
			try
			{ 
				bool opening = false;

				bool skipWidthAnimation = false;
				ColumnDefinition colDef = this.masterGrid.ColumnDefinitions[0];

				//Check to see which control is visible so Opacity can be set.
				View visibleChild = null;
				foreach (View child in this.ToolPanelGrid.Children)
				{
					if (child.IsVisible)
					{
						visibleChild = child;
						break;
					}
				}

				// Only the first call reads the column, because a later call could read an
				// animated width, such as 0 after closing.
				if (this.m_ToolPanelWidth == 0)
					this.m_ToolPanelWidth = colDef.Width.Value;

				Animation closeAnimation = new Animation();

				Animation cAnimationColumnWidth = new Animation(d =>
				{
					colDef.Width = new GridLength(d);
				}, this.m_ToolPanelWidth, 0);

				Animation cAnimationOpacity = new Animation(d =>
				{
					if (visibleChild != null)
						visibleChild.Opacity = d;
				}, 1, 0);

				// Arrow rotations start from the current angle, so an interrupted turn resumes
				// from where it stopped, with 0 meaning closed and 180 open.
				Animation cAnimationArrowImg = new Animation(d =>
				{
					arrowImg.Rotation = d;
				}, arrowImg.Rotation, 0);

				Animation openAnimation = new Animation();

				Animation oAnimationColumnWidth = new Animation(d =>
				{
					colDef.Width = new GridLength(d);
				}, 0, this.m_ToolPanelWidth);

				Animation oAnimationOpacity = new Animation(d =>
				{
					if (visibleChild != null)
						visibleChild.Opacity = d;
				}, 0, 1);

				Animation oAnimationArrowImg = new Animation(d =>
				{
					arrowImg.Rotation = d;
				}, arrowImg.Rotation, 180);

				switch (tpState)
				{
					case EFEnums.ToolPanelState.Close:
						if (!this.m_ToolPanelOpen) return;  //If it's already closed, no need to do anything...
						opening = false;
						break;
					case EFEnums.ToolPanelState.Open:
						// Opening an already open panel skips the width step but still replays the
						// fade from 0 to 1 and the arrow turn to 180.
						if (this.m_ToolPanelOpen)
						{
							skipWidthAnimation = true;
							opening = true;
						}
						else
							opening = true;
						break;
					case EFEnums.ToolPanelState.Toggle:
						if (this.m_ToolPanelOpen)
							opening = false;
						else
							opening = true;
						break;
				}

				if (opening)
				{
					if (!skipWidthAnimation)
					{
						openAnimation.Add(0, 1, oAnimationColumnWidth);
					}
					// On open, content fades in only during the second half of the 500 ms run,
					// about 250 ms. On close it fades out during the first half.
					openAnimation.Add(.5, 1, oAnimationOpacity);
					openAnimation.Add(0, 1, oAnimationArrowImg);

					this.m_ToolPanelOpen = true;
				}
				else
				{
					closeAnimation.Add(0, 1, cAnimationColumnWidth);
					closeAnimation.Add(0, .5, cAnimationOpacity);
					closeAnimation.Add(0, 1, cAnimationArrowImg);

					this.m_ToolPanelOpen = false;
				}

				Animation finalAnimation = opening ? openAnimation : closeAnimation;

				// Runs at 16 ms per frame for 500 ms under one handle name on masterGrid.
				// Committing again under that name on that grid replaces a running animation.
				finalAnimation.Commit(this.masterGrid, "ChildAnimations", 16, 500, null, null, null);
			}
			catch(Exception e)
			{
				// Failures are shown and logged rather than rethrown to the caller.
				e.ShowAndLogExceptions("Error setting the tool panel state");
			}
		}
	}
}
