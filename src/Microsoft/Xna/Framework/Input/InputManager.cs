/*
 * Turns raw touch-panel and mouse input into performances, which are groups of touches that a
 * registered gesture interprets. Each frame, Update lets every performance update itself and then
 * feeds this frame's locations through ReceiveTouch. ReceiveTouch either updates the performance
 * already holding a touch id or lets ObtainPerformance pick, by score, a new or existing
 * performance and its gesture. Performances with a pressing or holding touch then run their
 * gesture's Perform, and released touches are dropped, with EndPerformance called when the last
 * one goes. The performance and gesture lists are static, so all callers share them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using Portal_2D;

namespace Microsoft.Xna.Framework.Input
{
    public class InputManager : GameComponent
    {
        InputManager singleton;

        static List<Performance> performances = new List<Performance>();
        static List<Gesture> gestures = new List<Gesture>();

        /// <summary>
        /// Scale from viewport pixels to an 800x480 reference space, with the axes swapped in
        /// portrait. Example: a 1600x960 landscape viewport gives (0.5, 0.5), so a touch at (800,
        /// 480) becomes (400, 240).
        /// </summary>
        public static Vector2 InputScale
        {
            get
            {
                float width = Renderer.Viewport.Width, height = Renderer.Viewport.Height;

                if (width > height)
                    return new Vector2(800 / width, 480 / height);
                return new Vector2(480 / width, 800 / height);
            }
        }

        public InputManager()
            : base(Renderer.Game)
        {
            singleton = this;

            // XNA updates components in ascending UpdateOrder, so -1 processes input before
            // components left at the default of zero.
            this.UpdateOrder = -1;
        }

        /// <summary>
        /// Starts Released with id 0, so the first mouse press gets id -1.
        /// </summary>
        TouchLocation oldMouse = new TouchLocation(0, TouchLocationState.Released, Vector2.Zero);

        public override void Update(GameTime gameTime)
        {
            for (int i = 0; i < performances.Count; i++)
            {
                performances[i].Update();
            }

            TouchCollection touches = TouchPanel.GetState();
            for (int i = 0; i < touches.Count; i++)
            {
                ReceiveTouch(touches[i]);
            }

            // The mouse is one more touch on the desktop
            MouseState mouse = Mouse.GetState();
            // Also entered on the frame the button comes up, so one Released touch is sent before
            // the mouse goes quiet.
            if (mouse.LeftButton == ButtonState.Pressed || oldMouse.State != TouchLocationState.Released)
            {
                // A released button gives Released. A press after a released touch gives Pressed,
                // and a held button gives Moved. Each Pressed counts the id down, so presses get
                // -1, -2 and so on.
                TouchLocationState state = mouse.LeftButton == ButtonState.Released ? TouchLocationState.Released :
                    oldMouse.State == TouchLocationState.Released ? TouchLocationState.Pressed : TouchLocationState.Moved;
                // Each press is a new touch, as on the phone's screen
                int id = state == TouchLocationState.Pressed ? oldMouse.Id - 1 : oldMouse.Id;
                // The position is raw mouse pixels; scaling by InputScale happens in
                // ObtainPerformance and UpdatePerformance.
                oldMouse = new TouchLocation(id, state, new Vector2(mouse.X, mouse.Y));
                ReceiveTouch(oldMouse);
            }

            for (int i = 0; i < performances.Count; i++)
            {
                performances[i].LastFrameDeltaTime = gameTime.ElapsedSeconds();
            }

            for (int i = 0; i < performances.Count; i++)
            {
                Performance performance = performances[i];

                // The gesture runs only while a touch is still pressing or holding.
                bool anyActive = false;
                for (int j = 0; j < performance.Touches.Count; j++)
                {
                    Performance.TouchState state = performance.Touches[j].TouchState;

                    if (state == Performance.TouchState.Pressing || state == Performance.TouchState.Holding)
                        anyActive = true;
                }

                if (anyActive)
                {
                    // At most two passes. A second pass happens only when Perform cleared Gesture,
                    // so GetGesture picks a replacement that is performed once; a Perform that
                    // keeps clearing it still stops here.
                    for (int loop = 0; loop < 2; loop++)
                    {
                        if (performance.Gesture == null)
                            performance.Gesture = GetGesture(performance);

                        bool didHaveGesture = performance.Gesture != null;

                        // If this gesture had the null gesture, retry to see if it is beaten
                        // Makes it so the null gesture can still have priority over
                        //  other gestures not yet available
                        if (performance.Gesture != null && performance.Gesture.Perform != null)
                            performance.Gesture.Perform(performance);

                        // If we did have a gesture, and the gesture changes,
                        // run it again once (but only once)
                        if (performance.Gesture != null || !didHaveGesture)
                            break; 
                    }
                }

                // Only touches marked Released are dropped; this class itself only ever sets
                // Releasing, never Released.
                for (int j = 0; j < performance.Touches.Count; j++)
                {
                    Performance.Touch touch = performance.Touches[j];

                    if (touch.TouchState == Performance.TouchState.Released)
                    {
                        // On the performance's last touch, EndPerformance runs before the
                        // performance leaves the list, and i-- keeps the outer loop from skipping
                        // the next performance.
                        if (performance.TouchCount == 1)
                        {
                            // Cleanup
                            if (performance.Gesture != null && performance.Gesture.EndPerformance != null)
                                performance.Gesture.EndPerformance(performance);

                            performances.Remove(performance);
                            i--;
                        }

                        performance.RemoveTouch(touch.Id);
                        j--;
                    }
                }
            }

            base.Update(gameTime);
        }
        
        /// <summary>
        /// Gestures live in a plain list, so duplicates are allowed and RemoveGesture removes only
        /// the first match.
        /// </summary>
        public static bool HasGesture(Gesture gesture)
        {
            return gestures.Contains(gesture);
        }

        public static void AddGesture(Gesture gesture)
        {
            gestures.Add(gesture);
        }

        public static void RemoveGesture(Gesture gesture)
        {
            gestures.Remove(gesture);
        }

        /// <summary>
        /// Gives a caller-built performance the best single-contact gesture before it joins the
        /// per-frame loop.
        /// </summary>
        public static void SendPerformance(Performance performance)
        {
            performance.Gesture = GetGesture(performance);
            performances.Add(performance);
        }

        /// <summary>
        /// An unseen id starts or joins a performance through ObtainPerformance, which also
        /// registers it. A known id only updates position and release state.
        /// </summary>
        static void ReceiveTouch(TouchLocation touch)
        {
            Performance perf = GetPerformanceForTouch(touch.Id);
            if (perf == null)
            {
                // New touch, lol
                perf = ObtainPerformance(touch);
            }
            else
            {
                UpdatePerformance(perf, touch);
            }
        }

        static Performance GetPerformanceForTouch(int id)
        {
            // Search
            for (int i = 0; i < performances.Count; i++)
            {
                Performance perf = performances[i];

                if (perf.ContainsTouch(id))
                    return perf;
            }

            return null;
        }

        /// <summary>
        /// Only gestures needing exactly one contact are scored, and a gesture must score above
        /// zero. On ties the earlier registered gesture stays. Example: scores 0, 0.5 and 0.5 pick
        /// the second, and all-zero scores return null.
        /// </summary>
        public static Gesture GetGesture(Performance performance)
        {
            int best = -1;
            float bestScore = 0;

            for (int i = 0; i < gestures.Count; i++)
            {
                if (gestures[i].RequiredContacts == 1)
                {
                    float newScore = gestures[i].Score(performance);
                    if (newScore > bestScore)
                    {
                        bestScore = newScore;
                        best = i;
                    }
                }
            }

            if (best < 0)
                return null;

            return gestures[best];
        }

        /// <summary>
        /// Scores every gesture on a fresh one-touch performance and on each existing performance
        /// with the touch tried in it. The comparisons use &gt;= from a start of zero, so a zero
        /// score still wins when nothing beats it and later candidates win ties. For the same
        /// gesture, joining an existing performance therefore beats starting a new one.
        /// </summary>
        static Performance ObtainPerformance(TouchLocation touch)
        {
            int bestGesture = -1;
            int bestPerformance = -1; // -1  -> new performance
            float bestScore = 0;

            // Do a new performance
            Performance newPerformance = NewPerformance();
            newPerformance.AddTouch(touch.Id, touch);
            newPerformance.UpdatePosition(touch.Id, touch.Position * InputScale);

            //Try to see if we can't use gestures that don't require anything else
            for (int i = 0; i < gestures.Count; i++)
            {
                if (gestures[i].RequiredContacts == 1)
                {
                    float score = gestures[i].Score(newPerformance);
                    if (score >= bestScore)
                    {
                        bestScore = score;
                        bestGesture = i;
                        bestPerformance = -1;
                    }
                }

                //Try to see if the touch fits better into an existing performance
                for (int j = 0; j < performances.Count; j++)
                {
                    // The touch is added only for scoring and removed again, and only where the
                    // performance plus this touch has enough contacts.
                    if (performances[j].TouchCount + 1 >= gestures[i].RequiredContacts)
                    {
                        performances[j].AddTouch(touch.Id, touch);
                        float score = gestures[i].Score(performances[j]);

                        if (score >= bestScore)
                        {
                            bestScore = score;
                            bestGesture = i;
                            bestPerformance = j;
                        }

                        performances[j].RemoveTouch(touch.Id);
                    }
                }
            }

            // If joining wins, the fresh performance is discarded, and the existing performance's
            // gesture is replaced by the winner below.
            if (bestPerformance < 0)
            {
                performances.Add(newPerformance);
            }
            else
            {
                newPerformance = performances[bestPerformance];
                newPerformance.AddTouch(touch.Id, touch);
            }
            
            // With no qualifying gesture, the touch still gets its own registered performance,
            // with a null gesture.
            newPerformance.Gesture = bestGesture >= 0 ? gestures[bestGesture] : null;
            return newPerformance;
        }

        /// <summary>
        /// A Released or Invalid location marks every matching touch Releasing; each entry is read,
        /// changed and stored back into Touches.
        /// </summary>
        static void UpdatePerformance(Performance performance, TouchLocation touch)
        {
            performance.UpdatePosition(touch.Id, touch.Position * InputScale);

            if (touch.State == TouchLocationState.Released || touch.State == TouchLocationState.Invalid)
            {
                // Release all affected touches.
                for (int i = 0; i < performance.Touches.Count; i++)
                {
                    if (performance.Touches[i].Id == touch.Id)
                    {
                        Performance.Touch affectedTouch = performance.Touches[i];
                        affectedTouch.TouchState = Performance.TouchState.Releasing;
                        performance.Touches[i] = affectedTouch;
                    }
                }
            }
        }

        static Performance NewPerformance()
        {
            return new Performance();
        }
    }
}
