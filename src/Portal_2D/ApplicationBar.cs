/*
 * Draws a touch-driven bar along the bottom edge (horizontal) or right edge (vertical) of the
 * screen, holding a centred row of round icons and, when an OnExpanded handler is set, a grip that
 * slides the bar inward to reveal an extra panel. Touches reach it only while Active, through a
 * gesture whose ScoreTouch, BeginTouch, PerformTouch and EndTouch steps share the holdingGrip,
 * Touch, TouchStart, Click and dragDelta fields. Update eases expandedSize toward open or closed
 * unless the grip is held, and every geometry property is derived from that value. After drawing
 * the bar, Draw hands the revealed rectangle to OnExpanded, whose code can call DrawMenuButton or
 * DrawButton to consume the Click left by the last tap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Input;

namespace Portal_2D
{
    public class ApplicationBar : DrawableGameComponent
    {
        /// <summary>
        /// One bar entry; Draw places it by its index in Icons, and a tap calls OnSelect with the
        /// icon only while Enabled is true.
        /// </summary>
        public class Icon
        {
            public Texture2D Texture;
            public Color RingColor = Color.White;
            public string Name;
            public Action<Icon> OnSelect = null;
            public bool Enabled = true;
        }

        #region Variables

        public enum OrientationE
        {
            Horizontal, Vertical
        }

        public OrientationE Orientation = OrientationE.Horizontal;

        Gesture tapGesture;
        
        Texture2D circleTexture;
        Texture2D overflowDotsTex;
        
        /// <summary>
        /// How far the bar travels when fully open; it reads as 0 while OnExpanded is null, which
        /// hides the grip, blocks grip drags and makes Update's target 0, while the setter stores
        /// the value regardless.
        /// </summary>
        public float ExpandSize
        {
            get
            {
                if( OnExpanded == null )
                    return 0f;
                return totExpandedSize;
            }
            set { totExpandedSize = value; }
        }
        bool expanded = false;
        private float totExpandedSize = 300f;
        /// <summary>
        /// Current slide distance in pixels, kept within 0..ExpandSize during grip drags and eased
        /// by Update otherwise; BarRect and the bounds properties are all offset by it.
        /// </summary>
        float expandedSize = 0;

        /// <summary>
        /// Direction the bar slides along: screen Y for a horizontal bar, X for a vertical one.
        /// PerformTouch projects finger motion onto it.
        /// </summary>
        public Vector2 OpenAxis
        {
            get
            {
                switch( Orientation )
                {
                    case OrientationE.Vertical:     return new Vector2( 1f, 0f );
                }

                return new Vector2( 0f, 1f );
            }
        }
        public Vector2 IconAxis
        {
            get
            {
                switch (Orientation)
                {
                    case OrientationE.Vertical: return new Vector2(0f, 1f);
                }

                return new Vector2(1f, 0f);
            }
        }

        public List<Icon> Icons = new List<Icon>();

        /// <summary>
        /// OnOpen or OnClose fire only on a real change, so assigning the current value does
        /// nothing.
        /// </summary>
        public bool Expanded
        {
            get { return expanded; }
            set
            {
                if( expanded == value )
                    return;

                expanded = value;
                if( expanded && OnOpen != null )
                    OnOpen( );
                
                if( !expanded && OnClose != null )
                    OnClose();
            }
        }
        #endregion

        #region Events

        public Action OnOpen, OnClose;
        /// <summary>
        /// Called from Draw with the revealed area on each frame while the bar is partly open;
        /// setting it is also what makes ExpandSize non-zero.
        /// </summary>
        public Action<Rectangle> OnExpanded;

        #endregion

        #region Init

        public ApplicationBar( )
            : base(Game1.Game)
        {
            // In XNA, DrawableGameComponent.Initialize runs LoadContent, so the circle and grip
            // textures exist before the first Draw.
            Initialize();

            tapGesture = new Gesture
            {
                Score = ScoreTouch,
                BeginPerformance = BeginTouch,
                Perform = PerformTouch,
                EndPerformance = EndTouch
            };
            
            Visible = true;
        }
        /// <summary>
        /// Smoothed per-frame grip movement along OpenAxis, reset when each touch begins and read
        /// by EndTouch to tell a tap, a fling and a slow drag apart.
        /// </summary>
        float dragDelta = 0f;

        protected override void LoadContent()
        {
            circleTexture = Game.Content.Load<Texture2D>( "Icons/appbar.basecircle.rest" );
            overflowDotsTex = Game.Content.Load<Texture2D>( "Icons/appbar.overflowdots" );

            base.LoadContent();
        }

        bool active = false;
        public bool Active
        {
            get { return active; }
            set
            {
                active = value;

                // The gesture is registered with InputManager only while active, so an inactive
                // bar receives no touches.
                if( Active )
                    InputManager.AddGesture( tapGesture );
                else
                    InputManager.RemoveGesture( tapGesture );
            }
        }
        #endregion

        #region Update

        public override void Update( GameTime gameTime )
        {
            // While the grip is held, the finger sets expandedSize directly, so easing pauses
            // rather than fighting it.
            if (!holdingGrip)
            {
                float target = expanded ? ExpandSize : 0;

                // Easing works on square roots: the root of the remaining gap shrinks by 50 per
                // second. Example: opening to 300 from 0 with a 1/60 s frame gives
                // sqrt(300)=17.32, minus 0.83 is 16.49, squared 271.9, so expandedSize becomes
                // 28.1; a full open takes about 0.35 s.
                float err = target - expandedSize;

                if (err != 0)
                {
                    err = (float)Math.Pow(Math.Abs(err), 0.5);
                    err -= gameTime.ElapsedSeconds() * 50f;

                    // Clamping at 0 lands exactly on the target instead of overshooting on a long
                    // frame.
                    if (err < 0)
                        err = 0;

                    err = (float)Math.Pow(err, 2);

                    // The sign keeps the remaining gap on the side expandedSize came from: below
                    // the target when opening, above it when closing.
                    expandedSize = target - err * (target < expandedSize ? -1 : 1);
                }
            }

            base.Update(gameTime);
        }
        #endregion

        #region Drawing

        /// <summary>
        /// The 72-pixel strip itself, pushed in from its edge by expandedSize. Example: a
        /// horizontal bar on a 480-high screen with expandedSize 300 has Y 108.
        /// </summary>
        public Rectangle BarRect
        {
            get
            {
                int width = 72;
                if (Orientation == OrientationE.Horizontal)
                    return new Rectangle( 0, Renderer.Height - width - (int)expandedSize, 
                                          Renderer.Width, width);
                
                return new Rectangle( Renderer.Width - width - (int)expandedSize, 0, width, 
                                      Renderer.Height );
            }
        }

        /// <summary>
        /// The bar plus everything between it and the screen edge; ScoreTouch uses it to decide
        /// which touches belong to the bar.
        /// </summary>
        public Rectangle TotalBounds
        {
            get
            {
                Rectangle rect = BarRect;
                if (Orientation == OrientationE.Horizontal)
                    return new Rectangle( rect.X, 
                                          rect.Y, 
                                          rect.Width, Renderer.Height - rect.Y);

                return new Rectangle(rect.X, rect.Y,
                                     Renderer.Width - rect.X, rect.Height);
            }
        }

        /// <summary>
        /// Only the area revealed past the bar; in the 480-high example it spans Y 180 to 480, and
        /// it is empty when closed.
        /// </summary>
        public Rectangle ExtraBounds
        {
            get
            {
                Rectangle rect = BarRect;
                if (Orientation == OrientationE.Horizontal)
                {
                    int bottom = rect.Bottom;
                    return new Rectangle( rect.X, bottom, 
                                          rect.Width, Renderer.Height - bottom );
                }

                int right = rect.Right;
                return new Rectangle(right, rect.Y,
                                     Renderer.Width - right, rect.Height);
            }
        }

        /// <summary>
        /// Touch follows the finger during a non-grip touch and drives hover highlighting; Click
        /// holds the release point of a tap that hit no icon until a button consumes it.
        /// </summary>
        public Vector2 TouchStart = Vector2.Zero;
        public Vector2 Touch = Vector2.Zero;
        public Vector2 Click = Vector2.Zero;

        public override void Draw( GameTime gameTime )
        {
            var spriteBatch = Renderer.BeginSpriteBatch( );

            var barRect = BarRect;
            var totRect = TotalBounds;

            spriteBatch.Draw( Renderer.WhiteTexture, totRect, new Color( 31, 31, 31, 255 ) );

            for (int i = 0; i < Icons.Count; i++)
            {
                // Icons sit 80 px apart, centred on the bar: three icons get offsets -80, 0 and
                // 80, two get -40 and 40. EndTouch repeats this formula for hit testing, so both
                // must change together.
                float distFromCentre = 80 * (i + 0.5f - Icons.Count / 2f);
                Vector2 drawPos = new Vector2(barRect.Center.X, barRect.Center.Y) + IconAxis * distFromCentre;

                Color activeColour = Icons[i].RingColor;
                // Disabled icons draw at half ring colour, alpha included, and never highlight; an
                // enabled icon within 40 px of the touch gets a filled backing circle and black
                // artwork.
                if (!Icons[i].Enabled)
                    activeColour *= 0.5f;
                else if (Vector2.DistanceSquared(drawPos, Touch) < 40 * 40)
                {
                    Texture2D hl = Game.Content.Load<Texture2D>("Icons/appbar.filled_circle");

                    spriteBatch.Draw(hl, drawPos, null, Color.White, 0, new Vector2(hl.Width / 2, hl.Height / 2), 1, SpriteEffects.None, 0);
                    activeColour = Color.Black;
                }
                DrawCentred( spriteBatch, circleTexture, drawPos, activeColour );

                if( Icons[ i ].Texture != null )
                    DrawCentred( spriteBatch, Icons[ i ].Texture, drawPos, activeColour );
            }

            // On a vertical bar the grip is rotated a quarter turn about its top-left corner,
            // which is why its rectangle starts one bar width lower so the image lands in the top
            // square.
            if( ExpandSize > 0f )
            {
                Rectangle gripBounds = new Rectangle( barRect.Right - barRect.Height, barRect.Y, barRect.Height, barRect.Height );
                if (Orientation == OrientationE.Vertical)
                    gripBounds = new Rectangle(barRect.Left, barRect.Top + barRect.Width, barRect.Width, barRect.Width);

                spriteBatch.Draw( overflowDotsTex, gripBounds, null, Color.White, (Orientation == OrientationE.Vertical)? -MathHelper.PiOver2 : 0, Vector2.Zero, SpriteEffects.None, 0 );
            }

            // The batch is closed before OnExpanded runs, since DrawMenuButton opens a batch of
            // its own.
            Renderer.EndSpriteBatch( );

            // OnExpanded may be null while expandedSize still eases back to zero.
            if (OnExpanded != null && expandedSize > 0 && ExtraBounds.Width > 0 && ExtraBounds.Height > 0)
                OnExpanded(ExtraBounds);
            
            base.Draw( gameTime );
        }
        #endregion

        #region Drawing Shortcuts

        void DrawCentred( SpriteBatch spriteBatch, Texture2D texture, Vector2 centre )
        {
            DrawCentred( spriteBatch, texture, centre, Color.White );
        }
        void DrawCentred( SpriteBatch spriteBatch, Texture2D texture, Vector2 centre, Color col )
        {
            spriteBatch.Draw( texture, centre, null, col, 0, new Vector2(texture.Width / 2, texture.Height / 2), Vector2.One, SpriteEffects.None, 0f );
        }

        #region Menu

        public bool DrawMenuButton(Rectangle rect, int buttonId, string label)
        {
            return DrawMenuButton(rect, buttonId, label, null);
        }

        /// <summary>
        /// Draws row buttonId of a list of 64-pixel rows inset 30 px from rect, then reports
        /// whether the pending Click lies in that row. Example: rect.Y 180 and buttonId 2 give a
        /// row spanning Y 308 to 372.
        /// </summary>
        public bool DrawMenuButton(Rectangle rect, int buttonId, string label, Texture2D icon
        )
        {
            int x = rect.X + 30;
            int y = rect.Y + buttonId * 64;
            Rectangle btnRect = new Rectangle(x, y, rect.Width - 30, 64);

            SpriteBatch spriteBatch = Renderer.BeginSpriteBatch();

            SpriteFont font = Game.Content.Load<SpriteFont>("Fonts/AppBarFontButtons");
            Vector2 textSize = font.MeasureString(label);

            if (icon != null)
            {
                spriteBatch.Draw(icon, new Vector2(btnRect.X, btnRect.Center.Y - (icon.Height / 2) + 3), Color.White);
                spriteBatch.DrawString(font, label, new Vector2(btnRect.X + icon.Width + 5, btnRect.Center.Y - textSize.Y / 2),
                               Color.White);
            }
            else
                spriteBatch.DrawString(font, label, new Vector2(btnRect.X, btnRect.Center.Y - textSize.Y / 2),
                               Color.White);

            Renderer.EndSpriteBatch();

            // Clearing Click on a hit means a tap activates at most one button: whichever call
            // checks it first.
            if (btnRect.Contains(Click.ToPoint()))
            {
                Click = Vector2.Zero;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same Click handling for a rectangle supplied by the caller; the button shows as pressed
        /// while the finger is over it.
        /// </summary>
        public bool DrawButton(Rectangle btnRect, string name)
        {
            GUIElements.DrawButton( btnRect, name, btnRect.Contains( Touch.ToPoint( ) ) );
            
            if (btnRect.Contains(Click.ToPoint()))
            {
                Click = Vector2.Zero;
                return true;
            }
            return false;
        }
        
        #endregion
        #endregion

        #region Gestures

        /// <summary>
        /// Claims a touch only when its first point lands on the bar or its revealed panel.
        /// </summary>
        float ScoreTouch(Performance performance)
        {
            if( !TotalBounds.Contains( performance.Touches[ 0 ].Position.ToPoint( ) ) )
                return 0;
            return 1.5f;
        }

        void BeginTouch(Performance performance)
        {
            Rectangle barRect = BarRect;
            Vector2 clickPosition = performance.Touches[0].ClickPosition;
            
            holdingGrip = false;
            if (BarRect.Contains(clickPosition.ToPoint()) && ExpandSize > 0)
            {
                bool onGrip = false;

                // The grip zone is the outer 15% at either end of the bar's long side.
                if (Orientation == OrientationE.Horizontal)
                    onGrip = clickPosition.X > barRect.X + barRect.Width * 0.85f ||
                               clickPosition.X < barRect.X + barRect.Width * 0.15f;
                else
                    onGrip = clickPosition.Y > barRect.Y + barRect.Height * 0.85f ||
                               clickPosition.Y < barRect.Y + barRect.Height * 0.15f;


                if (onGrip)
                    holdingGrip = true;
            }
            
            // Resetting here leaves dragDelta at exactly 0 for a pure tap and drops any Click left
            // unconsumed by an earlier tap.
            dragDelta = 0;
            Click = Vector2.Zero;

            if( !holdingGrip )
                TouchStart = performance.Touches[ 0 ].Position;
        }

        void PerformTouch(Performance performance)
        {
            if( holdingGrip )
            {
                // Motion is subtracted, so moving toward the screen interior opens the bar; the
                // clamp keeps the result within 0..ExpandSize.
                float drag = Vector2.Dot( performance.Touches[ 0 ].Position - performance.Touches[ 0 ].OldPosition, OpenAxis );
                
                expandedSize -= drag;
                expandedSize = MathHelper.Clamp( expandedSize, 0f, ExpandSize );
                // A running average taking 10% of each new step: ten frames of -10 px bring it to
                // about -6.5.
                dragDelta += ( drag - dragDelta ) * .1f;
            }
            else
                Touch = performance.Touches[ 0 ].Position;
        }

        void EndTouch(Performance performance)
        {
            Click = Vector2.Zero;

            Rectangle barRect = BarRect;
            Vector2 clickPosition = performance.Touches[ 0 ].Position;

            // When the grip is released, an average faster than 2 px per frame flings the bar open
            // (toward the interior) or closed; a slower drag snaps to the nearer state, so 160 of
            // 300 opens. Update then eases the rest.
            if (holdingGrip)
            {
                if( dragDelta == 0 )        // If it's a pure tap, it should affect it to the in/out state
                    Expanded = !Expanded;
                else if( Math.Abs( dragDelta ) > 2 )
                    Expanded = dragDelta < 0;
                else
                    Expanded = expandedSize > ExpandSize / 2;
            }
            else
            {
                // Check if tapped on any icon
                if( performance.DragDistance.LengthSquared() < 30 * 30 )
                {
                    // Only a release within 30 px of the start counts as a tap; with centres 80 px
                    // apart and a 40 px radius, at most one icon matches.
                    int closest = -1;
                    for (int i = 0; i < Icons.Count; i++)
                    {
                        float distFromCentre = 80 * (i + 0.5f - Icons.Count / 2f);
                        Vector2 drawPos = new Vector2(barRect.Center.X, barRect.Center.Y) + IconAxis * distFromCentre;

                        float distsq = Vector2.DistanceSquared(drawPos, clickPosition);

                        if (distsq < 40 * 40)
                            closest = i;
                    }

                    // A hit on a disabled icon, or on one without OnSelect, is swallowed; only a
                    // tap off every icon becomes a Click for the buttons drawn in the next Draw.
                    if (closest >= 0)
                    {
                        if (Icons[closest].OnSelect != null && Icons[closest].Enabled)
                            Icons[closest].OnSelect(Icons[closest]);
                    }
                    else
                        Click = clickPosition;
                }
            }

            // Clearing these at release removes hover highlighting and lets Update resume easing.
            Touch = Vector2.Zero;
            TouchStart = Vector2.Zero;
            holdingGrip = false;
        }
        #endregion
        /// <summary>
        /// Set from a touch that began on the grip until its release.
        /// </summary>
        bool holdingGrip = false;

    }
}
