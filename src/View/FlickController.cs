/*
 * Turns press, move and release events on an IFlickable control into drags, kinetic slides,
 * clicks, and a quick-scroll mode in which touching the right edge jumps the view to that place;
 * it also paints a scrollbar that fades out or scroll arrows. A press clears the recorded history
 * and starts a new one, moves add to it, and the release either reports a click or works out a
 * velocity from that history to start a slide. A single static background thread, woken by an
 * AutoResetEvent, drives the slide of whichever controller signalled last, and each step runs on
 * the UI thread through Control.Invoke. Painting shares state with input: scrollScaleHeight from
 * the last paint is used to map quick-scroll touches to positions.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using Prireria.DotNetUtils;

namespace Prireria.JiveTalk.View
{

    // MouseClickedEventArgs
    public class MouseClickedEventArgs : MouseEventArgs
    {
        int _duration;

        /// <summary>
        /// The click count is fixed at 1 and the wheel delta at 0; Duration carries the
        /// milliseconds between press and release.
        /// </summary>
        public MouseClickedEventArgs(MouseEventArgs args, int duration)
            : base(args.Button, 1/*clicks*/, args.X, args.Y /* delta = 0 */, 0)
        {
            _duration = duration;
        }
        public int Duration { get { return _duration; } }
    }
    public class FlickController
    {
        /// <summary>
        /// Static, so all controllers share one animation thread, one wake event and one current
        /// controller; only the controller that signalled last can be animated.
        /// </summary>
        static Thread _animationThread;

        /// <summary>
        /// Also used as a time value: the fallback gesture duration in ms and the minimum segment
        /// length in calculateSlideVelocity.
        /// </summary>
        const int movementThreshold = 10; // 10 pixels of movement disables a click
        const int _quickScrollTimeoutMs = 3000; // 3 seconds of no movement and the scroller goes away
        const int SCROLLBAR_ACTIVATION_ZONE_WIDTH = 24; // tap within the last 24 pixels of screen to activate a scroll
        const int scrollBarFadePeriod = 600;

        public event MouseEventHandler MouseDown; // propagates move events to view UI component
        public event MouseEventHandler MouseMove; // propagates move events to view UI component
        public event MouseEventHandler MouseUp; // propagates move events to view UI component
        public event MouseClickedEventHandler MouseClicked; // propagates move events to view UI component

        static AutoResetEvent _notifier;

        static FlickController _currentFlickControl;

        bool _mouseMove; // are we actively moving?
        bool _clickDisabled; // is clicking disabled for this mouse sequence?
        bool _more; // can we flick more?
        // movement storage:
        List<int> _mouseTimestamps;
        /// <summary>
        /// Index 0 always holds the press point, because OnMouseDown clears the history in
        /// clearSlide before it records the press.
        /// </summary>
        List<Point> _mousePositions;
        /// <summary>
        /// A positive value means the finger moved down the screen; doInvokeMove negates it before
        /// it reaches MoveByY.
        /// </summary>
        int _slideVelocity; // velocity of slide in # of pixels per interval
        IFlickable _flickableControl; // the control to invoke flicking onto

        bool _quickScrollMode = false;

        bool _cancelingQuickScroll = false;

        // slide properties
        int _slideInterval = 50;
        int _maxSlideVelocity = 100;
        int _minSlideVelocity = 4;
        int _slideDuration = 1000; // number of milliseconds to slide
        long _slideStartTs = 0; // timestamp of the start of the slide in ms
        long _lastSlideTs = 0;
        int _showScrollTillTime = 0;
        bool _forceShowScroll = false;
        
        /// <summary>
        /// The time from which the fade-out of the scrollbar is measured; it is reset whenever the
        /// bar is painted solid or quick-scroll mode changes.
        /// </summary>
        int lastPaintScrollBarTs = Environment.TickCount;
        int _jumpScrollTopY; // the y_top offset of this quick controller is supposed to jump to
        /// <summary>
        /// -1 means the bar was not drawn on the last paint; otherwise it is the thumb height that
        /// calculateNewTopY also uses.
        /// </summary>
        int scrollScaleHeight = -1;

        bool lastPaintSlide = false;

        public FlickController(IFlickable control)
        {
            _flickableControl = control;
            _mouseTimestamps = new List<int>();
            _mousePositions = new List<Point>();
            control.UIComponent.MouseMove += new MouseEventHandler(OnMouseMove);
            control.UIComponent.MouseUp += new MouseEventHandler(OnMouseUp);
            control.UIComponent.MouseDown += new MouseEventHandler(OnMouseDown);

        }

        public bool IsSliding
        {
            get
            {
                // A slide is running exactly while its start timestamp is non-zero; clearSlide and
                // the sub-threshold move path set it back to 0.
                return _slideStartTs != 0;
            }
        }
        /// <summary>
        /// Runs once, on first use of the class, and starts the background thread that all
        /// instances share.
        /// </summary>
        static FlickController()
        {
            _notifier = new AutoResetEvent(false/*initialState*/);
            _animationThread = new Thread(runAnimationLoop);
            _animationThread.Name = "FlickAnimationThread";
            _animationThread.IsBackground = true;
            _animationThread.Start();
        }


        static void runAnimationLoop()
        {
            while (true)
            {
                FlickController c = _currentFlickControl;
                if(c == null || !c.IsSliding)
                {
                    // Sleeps until signalled, or for 10 seconds, when there is nothing to slide;
                    // while a slide runs, the loop calls InvokeSlide again at once.
                    _notifier.WaitOne(10000/*timeout*/, false/*doNotInterupt*/);
                }
                // Read again after waking, because another controller may have become current
                // while the thread waited.
                c = _currentFlickControl;
                try
                {
                    if (c != null && c.IsSliding)
                    {
                        c.InvokeSlide(); // will exit loop if not sliding anymore
                    }
                }
                catch(System.ObjectDisposedException)
                {
                    Log.info("dispose exception caught on flick slide");
                    // A disposed control ends the slide by dropping the current controller, so the
                    // loop goes back to waiting.
                    _currentFlickControl = null;
                }
            }
        }


        void SignalAnimationLoop()
        {
            // Makes this controller the one the thread animates, and wakes the thread so it
            // rechecks IsSliding.
            _currentFlickControl = this;
            _notifier.Set();
        }

        bool shouldActivateMove()
        {
            return Math.Abs(getTotalXMovement()) > movementThreshold || Math.Abs(getTotalYMovement()) > movementThreshold;
        }


        #region Mouse Event Handlers

        public void OnMouseDown(object sender, MouseEventArgs e)
        {
            // A press while a drag or slide is active stops it; that whole press sequence then
            // produces no click and no MouseDown.
            _clickDisabled = IsMoving; // disable clicking for the next sequence
            _more = true;
            clearSlide();
            recordMouseEvent(e);

            bool isClickInQSBounds = isInQuickScrollBounds(e);

            if(_quickScrollMode)
            {
                if(!isClickInQSBounds)
                {
                    // A tap outside the edge zone leaves quick-scroll mode, and the flag swallows
                    // the moves and the release of that tap.
                    _cancelingQuickScroll = true;
                    setQuickScrollMode(false);
                }
                else
                {
                    QueueScrollJump(e);
                }
            }
            else if (!_clickDisabled)
            {
                // MouseDown goes on unless the press lands in the edge zone and outside the
                // control's non-flick region, since such a press may start quick-scroll mode on
                // release.
                if (MouseDown != null && !(!IsNonFlickSequence(e) && isClickInQSBounds))
                {
                    MouseDown(sender, e);
                }
            }
        }

        void QueueScrollJump(MouseEventArgs e)
        {
            // Maps the touch to a target top offset, then scrolls by the difference from the
            // current top.
            _jumpScrollTopY = calculateNewTopY(e);
            JumpToLatestScrollJumpY();
        }

        void JumpToLatestScrollJumpY()
        {
            if(_jumpScrollTopY == _flickableControl.ClientYTop)
            {
                if (Log.IsTraceEnabled) Log.trace("duplicate jump");
                return;
            }
            if (Log.IsTraceEnabled) Log.trace("JUMP TO: " + _jumpScrollTopY);
            _flickableControl.MoveByY(_jumpScrollTopY - _flickableControl.ClientYTop);
        }

        int getMouseDownTick()
        {
            return _mouseTimestamps.Count == 0 ? 0 : _mouseTimestamps[0];
        }

        Point getMouseDownPosition()
        {
            return _mousePositions.Count == 0 ? new Point() : _mousePositions[0];
        }

        int getLastYMovement()
        {
            if(_mousePositions.Count < 2)
                return 0;
            return  _mousePositions[_mousePositions.Count - 1].Y - _mousePositions[_mousePositions.Count - 2].Y;
        }

        int getTotalYMovement()
        {
            if(_mousePositions.Count < 2)
                return 0;
            return _mousePositions[_mousePositions.Count - 1].Y - _mousePositions[0].Y;
        }

        int getLastXMovement()
        {
            if(_mousePositions.Count < 2)
                return 0;
            return  _mousePositions[_mousePositions.Count - 1].X - _mousePositions[_mousePositions.Count - 2].X;
        }

        int getTotalXMovement()
        {
            if(_mousePositions.Count < 2)
                return 0;
            return _mousePositions[_mousePositions.Count - 1].X - _mousePositions[0].X;
        }

        int getLastMovementInterval()
        {
            if(_mouseTimestamps.Count < 2)
                return -1;
            return _mouseTimestamps[_mouseTimestamps.Count - 1] - _mouseTimestamps[_mouseTimestamps.Count - 2];
        }

        void recordMouseEvent(MouseEventArgs e)
        {
            _mousePositions.Add(new Point(e.X, e.Y));
            _mouseTimestamps.Add(Environment.TickCount);
        }

        bool IsNonFlickSequence(MouseEventArgs e)
        {
            // Decides by the press point, not by the current event, so a sequence that starts in
            // the non-flick region stays there to the end; with no history it tests (-1, -1).
            Point p = _mousePositions.Count > 0 ? _mousePositions[0] : new Point(-1, -1);
            return _flickableControl != null && _flickableControl.ActiveNonFlickRegion.Contains(p);
        }
        public void OnMouseMove(object sender, MouseEventArgs e)
        {
            // Moves are ignored until the mouse-up that ends the tap which cancelled quick scroll.
            // A stylus never hovers, so a move with no button held (a desktop mouse) is no drag.
            if (_cancelingQuickScroll || e.Button == MouseButtons.None)
                return;

            if(_quickScrollMode)
            {
                // In quick-scroll mode every move is a jump to a new position, and it is not
                // recorded.
                QueueScrollJump(e);
                return;
            }

            recordMouseEvent(e);
            if (IsNonFlickSequence(e))
            {
                if (MouseMove != null)
                {
                    MouseMove(sender, e);
                }
                return;
            }

            if (Log.IsDebugEnabled) Log.debug("move: " + (e.X) + ", " + (e.Y) + ", " + Environment.TickCount);
            // check to see if we reached the movement threshold
            if (!_mouseMove && !shouldActivateMove())
            {
                // Until the total movement passes 10 pixels on either axis, moves do not scroll; a
                // slide still in progress is stopped.
                _slideStartTs = 0; // cease sliding, so none of the movements register
                SignalAnimationLoop(); // restart animation loop to pickup slide score
                return;
            }

            // Once the threshold is passed, dragging stays active until release, and each move
            // scrolls by the Y change since the previous sample.
            _mouseMove = true;
            if (_flickableControl != null)
            {
                doInvokeMove(getLastYMovement());
            }
        }

        public void OnMouseUp(object sender, MouseEventArgs e)
        {
            if(_cancelingQuickScroll)
            {
                // Ends the tap that left quick-scroll mode; nothing else is done for it.
                _cancelingQuickScroll = false;
                return;
            }

            if(_quickScrollMode)
            {
                // Releasing in quick-scroll mode starts a new 3-second timer instead of leaving
                // the mode.
                QueueClearQuickScroll();
                return;
            }

            // check for nonflick
            if (IsNonFlickSequence(e))
            {
                if (MouseUp != null)
                {
                    MouseUp(sender, e);
                }
                return;
            }

            // A tap without a drag: in the edge zone it turns on quick-scroll mode; anywhere else
            // it becomes a MouseClicked event with the press duration.
            if (!_clickDisabled && !IsMoving)
            {
                // do QC check
                if(!_quickScrollMode)
                {
                    if (isInQuickScrollBounds(e))
                    {
                        setQuickScrollMode(true);
                        return;
                    }
                }
                int delta = Environment.TickCount - getMouseDownTick();

                if (MouseClicked != null)
                    MouseClicked(sender, new MouseClickedEventArgs(e, delta));
            }
            else if (_more)
            {
                // check to see if we should slide
                _slideVelocity = calculateSlideVelocity();
                if (Log.IsDebugEnabled) Log.debug("Slide Velocity: " + _slideVelocity);

                // calculateSlideVelocity gives either 0 or a magnitude of at least
                // _minSlideVelocity, so any non-zero result starts a slide.
                if (Math.Abs(_slideVelocity) > 1)
                {
                    startSlide();
                    return; // leave mouse move true until slide completes
                }
            }
            _mouseMove = false;
            _flickableControl.UIComponent.Invalidate();
        }

        /**
         * Velocity analysis
         **/
        int calculateSlideVelocity()
        {
            // step 1: calculate the total vertical path
            if (_mouseTimestamps.Count < 2)
                return 0;

            // Walks the samples from newest to oldest and adds up the Y deltas of the final
            // stroke.
            int totalY = 0;

            int i = _mouseTimestamps.Count - 1;
            while (i > 0)
            {
                int deltaY = _mousePositions[i].Y - _mousePositions[i - 1].Y;
                // A zero last delta (finger resting before lift) is skipped instead of ending the
                // walk.
                if (deltaY == 0 && i == _mouseTimestamps.Count - 1)
                {
                    // do nothing, don't include last deltaY
                }
                else
                {
                    // Compares signs; a reversal means the flick began after that point.
                    if (totalY != 0 && deltaY != 0 && (totalY / Math.Abs(totalY) != (deltaY / Math.Abs(deltaY))))
                        break; // end of flick: user changed directions
                    int deltaT = _mouseTimestamps[i] - _mouseTimestamps[i - 1];
                    // Stops at a segment longer than 10 ms whose speed, scaled to the 50 ms
                    // interval, is under 4 pixels.
                    if (deltaT != 0 && ((Math.Abs(deltaY) * _slideInterval / deltaT < _minSlideVelocity) && (deltaT > movementThreshold))) // and timestamp weren't changing
                        break; // user slowed down to stop
                    totalY += deltaY;
                }
                i--;
            }

            // The walk stopped at the newest segment, so no stroke was found.
            if (i == _mouseTimestamps.Count - 1)
                return 0;

            if (Log.IsDebugEnabled) Log.debug("totalY: " + totalY);
            // Strokes of under 35 pixels never slide.
            if (Math.Abs(totalY) < 35) // scroll score is too small to set velocity
                return 0;

            int totalT = _mouseTimestamps[_mouseTimestamps.Count - 1] - _mouseTimestamps[i];
            if (Log.IsDebugEnabled) Log.debug("totalT: " + totalT);
            if (totalT <= 0)
                totalT = movementThreshold; // pixels per interval = gesture velocity * slide interval / gesture duration

            // Pixels per 50 ms interval. Example: Y samples 100, 120, 150 at 0, 40 and 80 ms give
            // totalY 50 and totalT 80, so 50 * 50 / 80 = 31; the result is then limited to the
            // range 4 to 100 in magnitude.
            int velocity = (totalY * _slideInterval) / totalT;

            if (Log.IsDebugEnabled) Log.debug("v: " + velocity);
            if (Math.Abs(velocity) < _minSlideVelocity)
                return 0; // not enough velocity
            if (Math.Abs(velocity) > _maxSlideVelocity)
                velocity = velocity > 0 ? _maxSlideVelocity : -1 * _maxSlideVelocity;
            return velocity;
        }

        void setQuickScrollMode(bool val)
        {
            // Acts only on a real change; entering the mode also schedules its automatic exit.
            if(_quickScrollMode != val)
            {
                _quickScrollMode = val;
                lastPaintScrollBarTs = Environment.TickCount;
                _flickableControl.UIComponent.Invalidate();
                if(_quickScrollMode)
                {
                    QueueClearQuickScroll();
                }
            }
        }

        // after a period of time, clear the quick scroll mode
        void QueueClearQuickScroll()
        {
            // Every press resets the history, so the press timestamp identifies the current
            // quick-scroll touch.
            int currentMouseDownTs = getMouseDownTick();

            InvokeDelegate invokeD = delegate
            {
                // Leaves the mode only if no new press has happened since this was queued, so a
                // later touch keeps the mode open.
                if (_quickScrollMode && currentMouseDownTs == this.getMouseDownTick() /*no new quickScroll activations happened */)
                {
                    setQuickScrollMode(false);
                }
            };

            ScreenAnimator.Animate(null, _flickableControl.UIComponent, invokeD, _quickScrollTimeoutMs);
        }

        bool isInQuickScrollBounds(MouseEventArgs e)
        {
            // The zone is the rightmost 24 pixels, scaled for the display.
            return (_flickableControl.UIComponent.Width - e.X < DisplayUtils.scalew(SCROLLBAR_ACTIVATION_ZONE_WIDTH));
        }

        void startSlide()
        {
            // Setting _mouseMove keeps stray moves from counting as a fresh drag while the slide
            // runs.
            _slideStartTs = Environment.TickCount;
            _mouseMove = true; // stop any last minute mouseMove events from being triggered.
            queueSlide();
        }

        void queueSlide()
        {
            SignalAnimationLoop();
        }

        void clearSlide()
        {
            _mouseMove = false;
            _slideStartTs = 0;
            _lastSlideTs = 0;
            _mouseTimestamps.Clear();
            _mousePositions.Clear();
            SignalAnimationLoop();
        }

        void InvokeSlide() // blocks until to slide is executed
        {
            // Control.Invoke blocks the animation thread until doSlide has run on the UI thread.
            _flickableControl.UIComponent.Invoke(new InvokeDelegate(doSlide));
        }

        void doSlide() // gets executed in the UI Thread immediately after being queued
        {

            long currentTick = Environment.TickCount;
            long elapsed = (currentTick - _slideStartTs);


            // The slide ends after _slideDuration ms, or sooner once MoveByY reports that it can
            // move no further.
            if (_more && IsSliding && elapsed < _slideDuration)
            {
                _mouseMove = true;
                // _slideVelocity gets slower the longer we slide
                float stretch = _slideDuration - 100; // stretched maximum integer so we never hit 0
                // The speed falls off linearly over 900 ms, never below _minSlideVelocity, and
                // stays at that minimum for the last 100 ms.
                float v;
                if (elapsed > stretch)
                {
                    v = _slideVelocity < 0 ? -1 * _minSlideVelocity : _minSlideVelocity;
                }
                else
                {
                    // Example: velocity 31 at 450 ms elapsed gives (900 - 450) / 900 = 0.5, so v
                    // is 15.5.
                    float percent = ((float)(stretch - elapsed)) / stretch;
                    v = _slideVelocity * percent;
                    if (Math.Abs(v) < _minSlideVelocity)
                    {
                        v = _slideVelocity < 0 ? -1 * _minSlideVelocity : _minSlideVelocity;
                    }
                }
                if (_lastSlideTs == 0)
                {
                    _lastSlideTs = _slideStartTs;
                }

                // v is per 50 ms interval, so it is rescaled to the real gap since the last step;
                // 15.5 over 20 ms gives 6 pixels.
                long sinceLast = currentTick - _lastSlideTs;
                // we want to stretch v to match _slideInterval, since it is not guaranteed to be executed yet
                v = (int)((1 * v / _slideInterval) * sinceLast);
                if (_flickableControl != null)
                {
                    doInvokeMove((int) v);
                    // When the rescaled step rounds to 0 the timestamp is kept, so the elapsed
                    // time builds up until a step moves at least one pixel.
                    if (v != 0) _lastSlideTs = currentTick;
                    queueSlide();
                }
            }
            else
            {
                clearSlide();
                _flickableControl.UIComponent.Invalidate();
            }
        }

        void doInvokeMove(int flickMotionDeltaY)
        {
            if(flickMotionDeltaY == 0)
                return;
            if (_flickableControl == null)
                return;
            // Finger motion and content offset go in opposite directions; MoveByY's result decides
            // whether a drag or slide may continue.
            _more = _flickableControl.MoveByY(-1 * flickMotionDeltaY);
        }
        #endregion

        #region Properties
        public bool IsMoving
        {
            get
            {
                return _mouseMove;
            }
        }

        public bool IsQuickScrollModeActive
        {
            get
            {
                return _quickScrollMode;
            }
        }
        #endregion
        // determine what the next _jumpScrollTopY by using mouse event
        int calculateNewTopY(MouseEventArgs e)
        {
            // the Y_pos of the mouse in the parent window
            // calculated as if the screen was cropped by half of a scroll frame
            float adjustedY = e.Y - (scrollScaleHeight / 2) - 1;

            // the total scroll range -- calculated as if a scroll frame was half of the size of display
            float adjustedHeight = _flickableControl.UIComponent.Height - scrollScaleHeight - 4;

            // jump-y_top: adjustedY/adjustedHeight gives percent of scroll / transfer from mouse-y to top-y 
            int jumpToYTop = (int)((adjustedY / adjustedHeight) * (_flickableControl.TotalClientHeight - _flickableControl.VisibleClientHeight));
            // ensure boundaries
            jumpToYTop = Math.Min(jumpToYTop, _flickableControl.TotalClientHeight - _flickableControl.UIComponent.Height);
            // Maps the touch Y, less half the thumb, to a share of the scrollable height, then
            // limits it to the valid range. Example: control height 300, thumb 60, total 1000,
            // visible 300, Y 150: 119 / 236 * 700 = 352.
            jumpToYTop = Math.Max(0, jumpToYTop);
            return jumpToYTop;
        }
        /// <summary>
        /// The thumb height is visible / total of the control height, and its top is placed in
        /// proportion to the current offset.
        /// </summary>
        void calculateScrollParams(out int scrollScaleHeight, out int scaleTopY)
        {
            int height = _flickableControl.UIComponent.Height;
            float visible = _flickableControl.VisibleClientHeight;
            float total = _flickableControl.TotalClientHeight;
            float topY = _flickableControl.ClientYTop;

            if (total == 0)
            {
                scrollScaleHeight = height; // this shouldn't happen, if it does we don't show
            }
            else
            {
                scrollScaleHeight = (int)((visible / total) * height);
            }
            // cap it
            scrollScaleHeight = Math.Min(scrollScaleHeight, height - 4);
            // Applied after the upper limit, so the minimum wins on very short controls.
            scrollScaleHeight = Math.Max(scrollScaleHeight, ScreenDoubleBuffer.MIN_SCROLL_SCALE_HEIGHT); // round up to avoid weird sliver

            // Example: height 300, visible 300, total 1000 and top 350 give a thumb of 90 and a
            // top of 350 / 700 * 206 + 2 = 105; with nothing to scroll the top is 2.
            scaleTopY = (total - visible) < 1 ? 2 : (int)((topY / (total - visible)) * (height - 4 - scrollScaleHeight)) + 2;
        }
        public bool IsScrollVisible
        {
            get
            {
                // True only when the last paintScrollBar call drew the bar.
                return scrollScaleHeight != -1;
            }
        }
        public int QuickScrollOffset
        {
            get
            {
                // Non-zero only in quick-scroll mode: the slide bar's width plus one.
                return IsQuickScrollModeActive ? ScreenDoubleBuffer.GetScrollWidth(true) + 1 : 0;
            }
        }
        public bool paintScrollArrows(Graphics g, int x, int height)
        {
            // Arrows are drawn only when the content is taller than the visible area; up while
            // scrolled away from the top, down while content remains below.
            bool bShow = _flickableControl.TotalClientHeight > _flickableControl.VisibleClientHeight;
            if (!bShow)
                return false;
            int arrowMargin = DisplayUtils.scaleh(2);

            int arrowSize = JiveTalkParams.IsSmartphone ? 6 : 12;

            if (_flickableControl.ClientYTop > 0)
            {
                AlphaImage arrow = ImageSet.GetAlphaImage("arrow_up_" + arrowSize);

                arrow = arrow.ResizeByScale();
                arrow.Draw(g, x, arrowMargin);
            }
            if ((_flickableControl.TotalClientHeight - height > _flickableControl.ClientYTop))
            {
                AlphaImage arrow = ImageSet.GetAlphaImage("arrow_down_" + arrowSize);
                arrow = arrow.ResizeByScale();
                int yPos = height - arrow.Height - (arrowMargin);
                arrow.Draw(g, x, yPos);

            }
            return true;
        }
        // returns true if the scroll bar was painted
        public bool paintScrollBar(Graphics g)
        {
            // The bar stays solid while dragging or sliding, in quick-scroll mode, or inside the
            // ShowScrollTill window; after that it fades out over 600 ms.
            bool bQuickScrollMode = IsQuickScrollModeActive;
            int currentTick = Environment.TickCount;
            bool bHasShowScroll = currentTick < _showScrollTillTime;
            bool bIsNavigatorScreen = !JTWindowManager.IsScreen(_flickableControl.UIComponent);
            bool bIsTallerThanView = _flickableControl.TotalClientHeight > _flickableControl.VisibleClientHeight;
            // Where JTWindowManager.IsScreen is false, the show window applies even when the
            // content fits.
            bool forceShowScroll = bHasShowScroll && (bIsNavigatorScreen ? true : bIsTallerThanView);
            bool bStaySolid = (IsMoving || bQuickScrollMode) ||
                forceShowScroll;
            bool bFadeAway = !bStaySolid && (currentTick - lastPaintScrollBarTs < scrollBarFadePeriod);

            int width = _flickableControl.UIComponent.Width;
            int height = _flickableControl.UIComponent.Height;
            
            // don't paint if we don't ned to
            if (!bStaySolid && !bFadeAway)
            {
                // Not drawn: the thumb height is reset to -1 (IsScrollVisible becomes false) and
                // only arrows are painted.
                scrollScaleHeight = -1;
                int leftpad = JiveTalkParams.IsSmartphone ? width - DisplayUtils.scalew(7) : width - ScreenDoubleBuffer.GetScrollWidth(true) + 1;
                paintScrollArrows(g, leftpad, height);
                return false;
            }

            int scaleTopY;
            calculateScrollParams(out scrollScaleHeight, out scaleTopY);

            // determine blur mask
            bool bDrawSlide = bQuickScrollMode || (!bStaySolid && lastPaintSlide);
            // The track above and below the thumb is also drawn in quick-scroll mode, and while
            // fading after a paint that drew it.
            Graphics smg = ScreenDoubleBuffer.GetScrollGraphics(scrollScaleHeight, bDrawSlide);
            int scrollWidth = ScreenDoubleBuffer.GetScrollWidth(bDrawSlide);


            int x = width - scrollWidth;

            // Quick-scroll mode draws more opaque than the normal bar.
            byte alpha = bQuickScrollMode ? (byte)192 : (byte)146;
            if (!bStaySolid)
            {
                int lastPaint = currentTick - lastPaintScrollBarTs;
                // Example: base 146 with 300 ms of fading gives 73; results are kept between 17
                // and 129.
                int fadedAlpha = (scrollBarFadePeriod - lastPaint) * alpha / scrollBarFadePeriod;
                alpha = (byte)Math.Max((byte)17, (byte)fadedAlpha);
                alpha = (byte)Math.Min((byte)129, alpha);
            }

            if (!bDrawSlide)
                x -= 1;

            ImageUtils.AlphaMask(g, alpha, smg, x, scaleTopY, scrollWidth, scrollScaleHeight);

            if (bDrawSlide)
            {
                // Fills the track above the thumb, then the track below it, with the same alpha.
                ImageUtils.AlphaMask(g, alpha, smg, x, 0 /* Y dest on screen*/ ,
                    0 /*x,y source*/, scrollScaleHeight, scrollWidth, scaleTopY);
                ImageUtils.AlphaMask(g, alpha, smg, x, scaleTopY + scrollScaleHeight,
                    0 /*x-source!*/, scrollScaleHeight, scrollWidth, height - scrollScaleHeight - scaleTopY);
            }
            lastPaintSlide = bDrawSlide;

            // Only solid paints move the fade start, so the fade counts from the last solid frame.
            if (bStaySolid)
                lastPaintScrollBarTs = currentTick;

            // While fading, another paint is requested after 40 ms; during the show window, at its
            // end (at least 40 ms).
            int repaintDelay = 0;
            if (!bStaySolid)
            {
                repaintDelay = 40;
            }
            else if (bHasShowScroll)
            {
                repaintDelay = Math.Max(40, _showScrollTillTime - Environment.TickCount);
            }
            if (repaintDelay > 0)
            {
                ScreenAnimator.Animate(null, _flickableControl.UIComponent, repaintDelay);
            }
            return true;
        }

        internal void ShowScrollTill(int tick)
        {
            // Compared with Environment.TickCount in paintScrollBar; the bar stays solid until
            // then.
            _showScrollTillTime = tick;
        }
    }
}
