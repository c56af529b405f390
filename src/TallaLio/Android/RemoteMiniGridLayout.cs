/*
 * Shows small tiles for remote participants in a GridLayout strip, laid out as one row in portrait
 * and one column in landscape, each tile 85 dp square. AddRemoteView builds an avatar tile and
 * AddRemoteVideoView builds a video tile, each with a hidden highlight border, and both return the
 * tile so the caller can later pass it to RemoveRemoteView. Adding, removing, an orientation
 * change, and the first draw after a size change all rerun SetGrid. SetGrid hides the strip when
 * it is empty and otherwise reassigns every child's cell and size.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Content.Res;
using Android;
using Android.Graphics.Drawables;
using Xam.WebRtc.Android;

namespace TallaLio.Android
{
    public class RemoteMiniGridLayout: GridLayout
    {
        Context context;
        WebRtcSurfaceView webrtcView;
        int lastWidth;
        int lastHeight;
        /// <summary>
        /// Set by OnSizeChanged and cleared by OnDraw, so a size change is acted on during the next
        /// draw rather than inside the size callback.
        /// </summary>
        public bool sizeChanged = false;
        public RemoteMiniGridLayout(Context context, WebRtcSurfaceView webrtcView) : base(context)
        {
            this.context = context;
            this.webrtcView = webrtcView;
            // ViewGroups skip OnDraw by default; without this the deferred SetGrid in OnDraw would
            // never run.
            this.SetWillNotDraw(false);
            this.LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            // Starting counts only; SetGrid replaces them as soon as a child exists.
            RowCount = 2;
            ColumnCount = 1;
        }

        protected override void OnDraw(Canvas canvas)
        {
            base.OnDraw(canvas);
            // The flag is cleared before SetGrid. The relayout SetGrid requests therefore leads to
            // another SetGrid only after a further size change, instead of repeating on every
            // draw.
            if(sizeChanged) 
            {
                sizeChanged = false;
                SetGrid();
            }
        }


        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
            base.OnSizeChanged(w, h, oldw, oldh);
            System.Console.WriteLine("OnSizeChanged");
            System.Console.WriteLine(this.ChildCount);
            lastWidth = w;
            lastHeight = h;
            sizeChanged = true;
        }

        public void OnOrientationChanged() 
        {
            SetGrid();
        }

        /// <summary>
        /// Builds an avatar tile: a dark 5 dp frame around an inner view holding the avatar, the
        /// supplied border and the name view from webrtcView. The returned tile is the handle
        /// RemoveRemoteView expects.
        /// </summary>
        public RelativeLayout AddRemoteView(TextView textView, RelativeLayout border, ImageView micMutedImage) 
        {
            RelativeLayout tile = new RelativeLayout(context);
            tile.SetBackgroundColor(Color.Blue);

            // Placeholder cell 0,0; SetGrid at the end of this method assigns the real row and
            // column.
            GridLayout.LayoutParams tileParams = new GridLayout.LayoutParams(GridLayout.InvokeSpec(0), GridLayout.InvokeSpec(0));

            tile.LayoutParameters = tileParams;

            tile.SetBackgroundColor(new Color(30, 30, 30));



            RelativeLayout remoteView = new RelativeLayout(context);
            remoteView.SetBackgroundColor(new Color(30, 30, 30));
            RelativeLayout.LayoutParams remoteViewLp = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
            var marginPx = WebviewActivity.DpToPx(5);
            remoteViewLp.SetMargins(marginPx, marginPx, marginPx, marginPx);
            remoteView.LayoutParameters = remoteViewLp;
          
            RelativeLayout.LayoutParams borderParams = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
            border.LayoutParameters = borderParams;
            border.Background = context.GetDrawable(Resource.Drawable.primary_background_border_rounded);
            // The border fills the inner view but starts hidden.
            border.Visibility = ViewStates.Gone;
            
            RelativeLayout nameBar = new RelativeLayout(context);
            RelativeLayout.LayoutParams nameBarParams = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
            nameBarParams.AddRule(LayoutRules.AlignParentBottom);
            nameBarParams.AddRule(LayoutRules.CenterHorizontal);
            nameBar.LayoutParameters = nameBarParams;
            nameBar.SetBackgroundResource(Resource.Drawable.background_hint_rounded);

            ImageView avatar = new ImageView(context);
            avatar.SetImageResource(Resource.Drawable.default_avatar);
            avatar.SetColorFilter(new Color(70, 70, 70));
            RelativeLayout.LayoutParams avatarParams = new RelativeLayout.LayoutParams(WebviewActivity.DpToPx(40), WebviewActivity.DpToPx(40));
            var avatarMarginPx = WebviewActivity.DpToPx(8);
            avatarParams.SetMargins(0, avatarMarginPx, 0, 0);
            avatarParams.AddRule(LayoutRules.CenterHorizontal);                       
            avatar.LayoutParameters = avatarParams;      
            
            // RelativeLayout draws children in the order added, so the border covers the avatar
            // and the name view sits on top of both.
            remoteView.AddView(avatar);
            remoteView.AddView(border);
            remoteView.AddView(webrtcView.InitNameView(textView, micMutedImage, false));
            tile.AddView(remoteView);
            this.AddView(tile);
            SetGrid();
            

            return tile;
        }
        /// <summary>
        /// Unlike the other add methods, this one raises both counts to 60 and does not rerun
        /// SetGrid, so the view keeps its own layout parameters until the next SetGrid. Errors from
        /// AddView are only logged.
        /// </summary>
        public void AddRemoteView(RelativeLayout view) 
        {
            try {
                RowCount = 60;
                ColumnCount = 60;
                this.AddView(view);
            } catch (Exception e) {
                System.Console.WriteLine("Error in AddRemoteView " + e);
            }
        }
        /// <summary>
        /// Builds a video tile with a 1 dp black frame: the renderer centred at its own size, a
        /// full-size video-muted overlay and the border above it. Overlay and border start hidden,
        /// and the tile is returned for RemoveRemoteView.
        /// </summary>
        public RelativeLayout AddRemoteVideoView(SurfaceViewRenderer viewRenderer, TextView textView, RelativeLayout border, RelativeLayout videoMutedOverlay, ImageView micMutedImage) 
        {
            RelativeLayout remoterow = new RelativeLayout(context);
            // The fourth value is alpha, so this backdrop is partly transparent.
            remoterow.SetBackgroundColor(new Color(20, 20, 30, 150));

            GridLayout.LayoutParams remoterowLayoutParams = new GridLayout.LayoutParams(GridLayout.InvokeSpec(0), GridLayout.InvokeSpec(0));

            remoterow.LayoutParameters = remoterowLayoutParams;


            RelativeLayout remoteView = new RelativeLayout(context);
            remoteView.SetBackgroundColor(new Color(0, 0, 0));
            RelativeLayout.LayoutParams remoteViewLayoutParams = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
            var marginPx = WebviewActivity.DpToPx(1);
            remoteViewLayoutParams.SetMargins(marginPx, marginPx, marginPx, marginPx);
            remoteView.LayoutParameters = remoteViewLayoutParams;

            RelativeLayout.LayoutParams remoteVideoLayoutParams = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
            remoteVideoLayoutParams.AddRule(LayoutRules.CenterInParent);
            viewRenderer.LayoutParameters = remoteVideoLayoutParams;

            // VideoMutedOverlay
            RelativeLayout.LayoutParams videoMutedOverlayLayoutParams = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
            // These sizes are raw pixels, not dp, so the overlay's image has a different physical
            // size on each screen density.
            RelativeLayout.LayoutParams videoMutedAvatarLayoutParams = new RelativeLayout.LayoutParams(100,100);
            videoMutedOverlay.LayoutParameters = videoMutedOverlayLayoutParams;
            videoMutedOverlay.SetBackgroundColor(new Color(20, 20, 20));
            videoMutedOverlay.Visibility = ViewStates.Gone;
            videoMutedOverlay.SetGravity(GravityFlags.Center);
            ImageView videoMutedAvatar = new ImageView(context);
            videoMutedAvatar.LayoutParameters = videoMutedAvatarLayoutParams;
            videoMutedAvatar.SetImageResource(Resource.Drawable.mute_micview);
            videoMutedOverlay.AddView(videoMutedAvatar);

            RelativeLayout.LayoutParams borderLayoutParams = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
            border.LayoutParameters = borderLayoutParams;
            border.Background = context.GetDrawable(Resource.Drawable.primary_background_border_rounded);
            border.Visibility = ViewStates.Gone;
            
            // Order matters here: the overlay, once shown, covers the video, and the border is
            // drawn above both.
            remoteView.AddView(viewRenderer);
            remoteView.AddView(videoMutedOverlay);
            remoteView.AddView(border);

            remoterow.AddView(remoteView);
            this.AddView(remoterow);
            SetGrid();
            return remoterow;
        }
        /// <summary>
        /// Gone rather than Invisible, so an empty strip takes no space in its parent.
        /// </summary>
        public void SetVisibility(bool visible) {
            if(visible) {
                this.Visibility = ViewStates.Visible;
            }
            else {
                this.Visibility = ViewStates.Gone;
            }
        }
        public bool ShouldBeVisible() {
            return this.ChildCount > 0;
        }
        /// <summary>
        /// With no children the strip is only hidden. Otherwise a landscape screen gives one column
        /// of ChildCount rows and portrait one row of ChildCount columns, and children are placed
        /// in order. Portrait with 3 children sets ColumnCount 3, so i=1 and i=2 step to columns 1
        /// and 2, and i=3 hits 3 % 3 == 0 with no child left. In landscape ColumnCount is 1, so
        /// every i moves to the next row at column 0.
        /// </summary>
        public void SetGrid() 
        {
            if(this.ChildCount == 0) 
            {
                SetVisibility(false);
            }
            else 
            {
                SetVisibility(true);
                // Moving every child to cell 0 first means no child still holds a row or column
                // index beyond the counts set next.
                ResetGridLayoutSpecs();
                if(WebviewActivity.GetInstance().OrientationIsLandscape()) {
                    LayoutParameters.Width = ViewGroup.LayoutParams.WrapContent;
                    LayoutParameters.Height = ViewGroup.LayoutParams.MatchParent;
                    ColumnCount = 1;
                    RowCount = ChildCount;
                }
                else {
                    LayoutParameters.Width = ViewGroup.LayoutParams.MatchParent;
                    LayoutParameters.Height = ViewGroup.LayoutParams.WrapContent;
                    ColumnCount = ChildCount;                
                    RowCount = 1;
                }
                // This fixed size replaces the zero size and weights that ResetGridLayoutSpecs
                // gave each child.
                int sizePx = WebviewActivity.DpToPx(85);
                int column = 0;
                int row = 0;
                for (int i = 1; i <= this.ChildCount; i++) {
                    GridLayout.LayoutParams layoutParams = (GridLayout.LayoutParams) GetChildAt(i-1).LayoutParameters;
                    layoutParams.ColumnSpec = GridLayout.InvokeSpec(column);
                    layoutParams.RowSpec = GridLayout.InvokeSpec(row);
                    layoutParams.Width = sizePx;
                    layoutParams.Height = sizePx;

                    if((i % ColumnCount) == 0)
                    {
                        row++;
                        column = 0;
                    }
                    else
                    {
                        column++;
                    }
                }
            }
        }
        /// <summary>
        /// Expects a tile returned by one of the add methods; the remaining tiles are re-gridded,
        /// and the strip hides if none is left.
        /// </summary>
        public void RemoveRemoteView(RelativeLayout part) {
            this.RemoveView(part);
            SetGrid();
        }

        /// <summary>
        /// Does not call SetGrid, so the strip keeps its current visibility until the next SetGrid.
        /// </summary>
        public void ClearViews()
        {
            this.RemoveAllViews();
        }

        /// <summary>
        /// Puts every child in cell 0,0 with span 1, weight 1 and zero size; SetGrid then
        /// overwrites the cell and size of each child.
        /// </summary>
        public void ResetGridLayoutSpecs()
        {
            for (int i = 1; i <= this.ChildCount; i++) {
                GridLayout.LayoutParams layoutParams = (GridLayout.LayoutParams) GetChildAt(i-1).LayoutParameters;
                layoutParams.ColumnSpec = GridLayout.InvokeSpec(0, 1, 1f);
                layoutParams.RowSpec = GridLayout.InvokeSpec(0, 1, 1f);
                layoutParams.Width = 0;
                layoutParams.Height = 0;

            }
        }
    }
}
