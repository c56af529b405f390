/*
 * Tiles remote video views in a grid that re-lays itself out whenever its size changes.
 * OnSizeChanged stores the new size and raises a flag, and the next OnDraw clears it, calls
 * SetGrid and asks the WebRtcSurfaceView to place the local view again. CreateRemoteView builds
 * one framed tile around a renderer, and AddRemoteView inserts it into the grid. SetGrid picks row
 * and column counts from the child count, swaps them in landscape and gives every child its own
 * cell and an equal size. NameLabelTextWatcher shows a name label only while a change inserts
 * text.
 */
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;
using Android.Widget;
using System;
using Xam.WebRtc.Android;
using TallaLio.Android;
using System.Timers;
using Android.Content.PM;
using Android.App;
using Xamarin.Essentials;
using Android.Graphics.Drawables;

namespace TallaLio.Android
{
    public class RemoteVideoGridLayout : GridLayout
    {
        Context context;
        global::Android.Graphics.Color backgroundColor;
        global::Android.Graphics.Color borderColor;
        global::Android.Graphics.Color textColor;

        /// <summary>
        /// Size from the latest OnSizeChanged. SetGrid divides these by the column and row counts,
        /// and they stay zero until the first size change.
        /// </summary>
        int lastWidth = 0;
        int lastHeight = 0;

        WebRtcSurfaceView webrtcView;

        /// <summary>
        /// Set by OnSizeChanged and cleared by the next OnDraw, so each resize leads to a single
        /// SetGrid call during drawing.
        /// </summary>
        public bool sizeChanged = false;

        public RemoteVideoGridLayout(Context context, WebRtcSurfaceView webrtcView) : base(context)
        {
            this.context = context;
            this.webrtcView = webrtcView;

            backgroundColor = new global::Android.Graphics.Color(0, 0, 0);
            borderColor = new global::Android.Graphics.Color(20, 20, 30, 150);
            textColor = new global::Android.Graphics.Color(230, 230, 230);

            // ViewGroups skip OnDraw by default. Without this call the deferred SetGrid in OnDraw
            // would never run after a resize.
            SetWillNotDraw(false);
            LayoutParameters = new RelativeLayout.LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);

            // Starting counts only. AddRemoteView and SetGrid replace them.
            RowCount = 2;
            ColumnCount = 1;
        }

        protected override void OnDraw(global::Android.Graphics.Canvas canvas)
        {
            base.OnDraw(canvas);

            if (sizeChanged)
            {
                // The flag is cleared before re-laying out, so later draw passes with no new size
                // change don't recompute the grid.
                sizeChanged = false;
                SetGrid();
                webrtcView.SetLocalViewSizeAndPos(true);
            }
        }

        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
            base.OnSizeChanged(w, h, oldw, oldh);

            Console.WriteLine("OnSizeChanged");
            Console.WriteLine(ChildCount);

            lastWidth = w;
            lastHeight = h;
            sizeChanged = true;
        }

        /// <summary>
        /// Returns null when textView is null, but mutedImage is used without a check. The returned
        /// container starts Gone, and its watcher makes it visible once text is inserted.
        /// </summary>
        public LinearLayout InitNameView(TextView textView, ImageView mutedImage)
        {
            if (textView == null)
            {
                return null;
            }

            var labelContainer = new LinearLayout(context);
            labelContainer.Visibility = ViewStates.Gone;

            // The text is cleared before the watcher is attached, so this assignment triggers no
            // visibility change.
            textView.Text = "";

            textView.AddTextChangedListener(new NameLabelTextWatcher(labelContainer, textView));
            textView.SetTextColor(textColor);
            textView.SetMaxLines(1);
            textView.SetHorizontallyScrolling(true);
            textView.HorizontalFadingEdgeEnabled = true;
            textView.SetFadingEdgeLength(20);

            textView.SetTextSize(ComplexUnitType.Dip, 9f);

            var nameLayout = new LinearLayout.LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
            nameLayout.Weight = 1;
            textView.LayoutParameters = nameLayout;
            
            mutedImage.SetImageResource(Resource.Drawable.ic_mic_off_white_24dp);
            mutedImage.Visibility = ViewStates.Gone;
            
            

            // A 10dp square icon that sits 3dp after the name and is centred vertically in the
            // row.
            var mutedParams = new LinearLayout.LayoutParams(WebviewActivity.DpToPx(10), WebviewActivity.DpToPx(10));
            mutedParams.Gravity = GravityFlags.CenterVertical;
            mutedParams.MarginStart = WebviewActivity.DpToPx(3);
            mutedImage.LayoutParameters = mutedParams;

            labelContainer.SetBackgroundResource(Resource.Drawable.round_label);
            // These are RelativeLayout parameters, so the label is meant to sit in a
            // RelativeLayout parent, centred horizontally and 5dp above its bottom edge.
            var labelparams = new RelativeLayout.LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
            labelparams.AddRule(LayoutRules.CenterHorizontal);
            labelparams.AddRule(LayoutRules.AlignParentBottom);
            labelparams.BottomMargin = WebviewActivity.DpToPx(5);
            labelContainer.LayoutParameters = labelparams;

            labelContainer.AddView(textView);
            labelContainer.AddView(mutedImage);
            
            return labelContainer;
        }

        /// <summary>
        /// Both counts are raised to 60 before the child is added. The method doesn't call SetGrid,
        /// so the tiles keep their current cells and sizes until a resize or a removal re-lays the
        /// grid.
        /// </summary>
        public void AddRemoteView(View view)
        {
            RowCount = 60;
            ColumnCount = 60;
            
            AddView(view);
        }

        /// <summary>
        /// Builds a tile but doesn't add it to the grid. The outer layout is filled with
        /// borderColor, and the inner content is inset by 1dp on every side, so that colour shows
        /// as a frame. Inside, children are drawn in the order they are added: video, video-muted
        /// overlay, name label, then border on top.
        /// </summary>
        public RelativeLayout CreateRemoteView(SurfaceViewRenderer viewRenderer, TextView textView, RelativeLayout border, RelativeLayout videoMutedOverlay, ImageView micMutedImage)
        {
            var background = new RelativeLayout(context);
            background.SetBackgroundColor(borderColor);

            // Placeholder cell (0,0). SetGrid assigns the real row, column and size.
            var gridParams = new GridLayout.LayoutParams(
                    GridLayout.InvokeSpec(0),
                    GridLayout.InvokeSpec(0)
                    );
            
            
            background.LayoutParameters = gridParams;

            var content = new RelativeLayout(context);
            content.SetBackgroundColor(backgroundColor);

            var content_param = new RelativeLayout.LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);
            int borderSize = WebviewActivity.DpToPx(1);
            content_param.SetMargins(borderSize, borderSize, borderSize, borderSize);
           
            content.LayoutParameters = content_param;

            var layoutParams = new RelativeLayout.LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
            layoutParams.AddRule(LayoutRules.CenterInParent);
            viewRenderer.LayoutParameters = layoutParams;

            
            
            var videoMutedOverlayParams = new RelativeLayout.LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);
            // A 100 by 100 size in raw pixels, unlike the dp-converted sizes used elsewhere.
            var innerParams = new RelativeLayout.LayoutParams(100, 100);


            videoMutedOverlay.LayoutParameters = videoMutedOverlayParams;
            videoMutedOverlay.SetBackgroundColor(new global::Android.Graphics.Color(20, 20, 20));
            
            videoMutedOverlay.Visibility = ViewStates.Gone;

            videoMutedOverlay.SetGravity(GravityFlags.Center);

            var videoMutedOverlayIcon = new ImageView(context);
            videoMutedOverlayIcon.LayoutParameters = innerParams;
            videoMutedOverlayIcon.SetImageResource(Resource.Drawable.ic_videocam_off_white_24dp);
            videoMutedOverlayIcon.SetColorFilter(new global::Android.Graphics.Color(130,130,130));

            videoMutedOverlay.AddView(videoMutedOverlayIcon);

            var borderLayout = new RelativeLayout.LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);

            border.LayoutParameters = borderLayout;
            border.Background = context.GetDrawable(Resource.Drawable.round_border);

            // The overlay and the border both start hidden, so a new tile shows only the video and
            // the label.
            border.Visibility = ViewStates.Gone;

            content.AddView(viewRenderer);
            content.AddView(videoMutedOverlay);
            content.AddView(webrtcView.InitNameView(textView, micMutedImage, true));
            content.AddView(border);



            background.AddView(content);


            return background;
        }

        /// <summary>
        /// The grid is re-laid out at once, so the remaining tiles close the gap without waiting
        /// for a size change.
        /// </summary>
        public void RemoveRemoteView(RelativeLayout part)
        {
            RemoveView(part);
            SetGrid();
        }

        /// <summary>
        /// Doesn't call SetGrid. Row and column counts keep their last values.
        /// </summary>
        public void ClearViews()
        {
            RemoveAllViews();
        }

        /// <summary>
        /// With no children it returns before any counts change, which also keeps ColumnCount and
        /// RowCount from being zero divisors below.
        /// </summary>
        public void SetGrid()
        {
            Console.WriteLine("SetGrid");
            Console.WriteLine(ChildCount);

            if(ChildCount == 0)
            {
                return;
            }

            // Every child is reset to cell (0,0) with zero size first. Lowering the counts then
            // can't leave a child pointing at a row or column beyond the new bounds.
            ResetGridLayoutSpecs();

            // The orientation comes from the view's current Width and Height, while tile sizes
            // below use lastWidth and lastHeight.
            bool landscape = Width > Height;

            // From 13 children on, three columns and as many rows as the children fill.
            if (ChildCount <= 3)
            {
                ColumnCount = 1;
                RowCount = ChildCount;
            }
            else if (ChildCount <= 6)
            {
                ColumnCount = 2;
                if (ChildCount == 4)
                {
                    RowCount = 2;
                }
                else
                {
                    RowCount = 3;
                }
            }
            else if (ChildCount <= 9)
            {
                ColumnCount = 3;
                RowCount = 3;
            }
            else if (ChildCount <= 12)
            {
                ColumnCount = 3;
                RowCount = 4;
            }
            else
            {
                ColumnCount = 3;
                RowCount = (ChildCount + 2) / 3;
            }

            // In landscape, rows and columns are swapped. For example, 5 children give 2 columns
            // by 3 rows in portrait but 3 columns by 2 rows in landscape. The grid also switches
            // to wrap its width and fill its height.
            if (landscape)
            {
                LayoutParameters.Width = LayoutParams.WrapContent;
                LayoutParameters.Height = LayoutParams.MatchParent;

                int tmp = ColumnCount;
                ColumnCount = RowCount;

                RowCount = tmp;
            }
            else
            {
                LayoutParameters.Width = LayoutParams.MatchParent;
                LayoutParameters.Height = LayoutParams.WrapContent;

            }

            // Each cell gets an equal share, minus 1 plus the count. For example, 1080 wide with 2
            // columns gives 540 - 3 = 537, and 1920 high with 3 rows gives 640 - 4 = 636.
            var width = lastWidth / ColumnCount;
            var height = lastHeight / RowCount;

            width -= (1 + ColumnCount);
            height -= (1 + RowCount);

            var currCol = 0;
            var currRow = 0;

            // Children are placed row by row. The 1-based i moves to a new row after every
            // ColumnCount-th child, so 5 children in 2 columns land at columns and rows (0,0),
            // (1,0), (0,1), (1,1), (0,2).
            for (int i = 1; i <= ChildCount; i++)
            {
                
                var layout = (GridLayout.LayoutParams)GetChildAt(i - 1).LayoutParameters;

                layout.ColumnSpec = GridLayout.InvokeSpec(currCol);
                layout.RowSpec = GridLayout.InvokeSpec(currRow);

                layout.Width = width;
                layout.Height = height;


                if ((i) % ColumnCount == 0)
                {
                    currRow++;
                    currCol = 0;
                }
                else
                {
                    currCol++;
                }
            }
        }

        /// <summary>
        /// The cast expects every child to carry GridLayout.LayoutParams, as tiles from
        /// CreateRemoteView do.
        /// </summary>
        public void ResetGridLayoutSpecs()
        {
            for (int i = 1; i <= ChildCount; i++)
            {
              
                var layout = (GridLayout.LayoutParams)GetChildAt(i - 1).LayoutParameters;


                layout.ColumnSpec = GridLayout.InvokeSpec(0);
                layout.RowSpec = GridLayout.InvokeSpec(0);
                layout.Width = 0;
                layout.Height = 0;
            }
        }

        
    }

    /// <summary>
    /// Ties one label container's visibility to edits of its TextView. The textView field is stored
    /// but not read.
    /// </summary>
    public class NameLabelTextWatcher : Java.Lang.Object, global::Android.Text.ITextWatcher
    {
        View container;
        TextView textView;

        public NameLabelTextWatcher(View container, TextView text)
        {
            this.container = container;
            this.textView = text;
        }

        /// <summary>
        /// count is the number of characters inserted by this change. Setting the text to ""
        /// inserts none and hides the container, and any non-empty replacement shows it.
        /// </summary>
        public void OnTextChanged(Java.Lang.ICharSequence s, int start, int before, int count)
        {
            if (count > 0)
            {
                container.Visibility = ViewStates.Visible;
            }
            else
            {
                container.Visibility = ViewStates.Gone;
            }
        }

        public void AfterTextChanged(global::Android.Text.IEditable s)
        {
            
        }

        public void BeforeTextChanged(Java.Lang.ICharSequence s, int start, int count, int after)
        {
        }
    }
}
