/*
 * Base class for screens run by StateManager. A state owns a list of touch gestures that are
 * registered with InputManager only while it is the active state: Activate adds them, Deactivate
 * removes them, and AddGesture and RemoveGesture keep the list and the registration in step.
 * LoadFromXml can load a GUI container, turn each element's click, hold and release actions into
 * gestures scored by how near a touch lands to the element, and link every gesture's interface to
 * the state's own. Actions fire against a GameInterface that is created on first use with the
 * state as its source, and keyboard and gamepad access is given only to the active state.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Xml.Linq;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Media;
using Portal_2D.Buffers;
using Portal_2D.Cameras;
using Portal_2D.States.GUI;

namespace Portal_2D.States
{
    [XmlInclude(typeof(World))]
    [XmlRoot]
    public class State : DrawableGameComponent
    {
        public State(Game game)
            : base(game)
        {
            // The list must exist before Initialize, because a subclass may register gestures
            // while it initializes or loads content.
            gestures = new List<Gesture>();
            Initialize();
        }

        #region Properties
        /// <summary>
        /// Compares stack depths: going from 1 to 2 gives Forward, 2 to 1 gives Backward, and equal
        /// depths give Same.
        /// </summary>
        public static NavigationDirection FromDepths(int oldDepth, int newDepth)
        {
            if (oldDepth < newDepth)
                return NavigationDirection.Forward;
            if (oldDepth > newDepth)
                return NavigationDirection.Backward;
            return NavigationDirection.Same;
        }

        public enum NavigationDirection
        {
            Backward,
            Same,
            Forward
        }
        #endregion

        #region State
        /// <summary>
        /// True only for the single state that StateManager reports as active. Visible follows this
        /// by default.
        /// </summary>
        public bool Active { get { return StateManager.ActiveState == this; } }
        public virtual bool Visible
        {
            get { return Active; }
        }
        public virtual bool Transparent
        {
            get { return true; }
        }

        public virtual Camera Camera
        {
            get { return null; }
            set { }
        }
        #endregion

        #region Buffering and Input
        protected List<Gesture> gestures;
        #endregion

        #region StateManager and Input
        protected BuffererKeyboard Keyboard
        {
            // Null while inactive, so callers must check for it, as Update does before handling
            // key listeners.
            get { return Active ? StateManager.Keyboard : null; }
        }
        protected BuffererGamepad Gamepad
        {
            get { return Active ? StateManager.Gamepad : null; }
        }

        public virtual void SendInputFrame(BuffererKeyboard keyboard)
        {
        }
        #endregion

        #region State Switch
        /// <summary>
        /// Registers the state's own gestures (which include element gestures from XML), then the
        /// container-level gestures, then fires the OnActivate actions.
        /// </summary>
        public virtual void Activate(NavigationDirection direction)
        {
            for (int i = 0; i < gestures.Count; i++)
                InputManager.AddGesture(gestures[i]);

            if (gui != null)
            {
                if (gui.Gestures != null)
                {
                    for (int i = 0; i < gui.Gestures.Count; i++)
                        InputManager.AddGesture(gui.Gestures[i]);
                }

                if (gui.OnActivate != null)
                {
                    for (int i = 0; i < gui.OnActivate.Count; i++)
                        gui.OnActivate[i].Fire(gameInterface);
                }
            }
        }
        /// <summary>
        /// Reverses Activate in the same order and fires OnDeactivate.
        /// </summary>
        public virtual void Deactivate(NavigationDirection direction)
        {
            for (int i = 0; i < gestures.Count; i++)
                InputManager.RemoveGesture(gestures[i]);
            
            if (gui != null)
            {
                if (gui.Gestures != null)
                {
                    for (int i = 0; i < gui.Gestures.Count; i++)
                        InputManager.RemoveGesture(gui.Gestures[i]);
                }

                if (gui.OnDeactivate != null)
                {
                    for (int i = 0; i < gui.OnDeactivate.Count; i++)
                        gui.OnDeactivate[i].Fire(gameInterface);
                }
            }
        }
        #endregion

        #region Update and Draw
        public override void Update(GameTime gameTime)
        {
            if (gui != null)
            {
                if (gui.KeyListeners != null &&
                    gui.KeyListeners.Count > 0 &&
                    Keyboard != null)
                {
                    // Press, hold and release are checked separately, so a key pressed this frame
                    // can fire both OnPress and OnHold.
                    for (int i = 0; i < gui.KeyListeners.Count; i++)
                    {
                        KeyListener keyListener = gui.KeyListeners[i];
                        if (keyListener.OnPress != null &&
                            Keyboard.KeyPressed(keyListener.Key))
                            keyListener.OnPress.Fire(GameInterface);
                        if (keyListener.OnHold != null &&
                            Keyboard.KeyDown(keyListener.Key))
                            keyListener.OnHold.Fire(GameInterface);
                        if (keyListener.OnRelease != null &&
                            Keyboard.KeyReleased(keyListener.Key))
                            keyListener.OnRelease.Fire(GameInterface);
                    }
                }

                gui.Update(gameTime);
            }

            base.Update(gameTime);
        }
        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);

            // The GUI is drawn after base.Draw, so it appears on top.
            if (gui != null)
                gui.Draw(gameTime);
        }
        #endregion

        #region Xml Loading and GUI/Gestures
        GUIContainer gui;
        GameInterface gameInterface;
        /// <summary>
        /// Created on first use with this state as its first source. The same instance is then
        /// handed to every action and linked gesture.
        /// </summary>
        public GameInterface GameInterface
        {
            get
            {
                if (gameInterface == null)
                {
                    gameInterface = new GameInterface();
                    gameInterface.Sources.Add(this);
                }
                return gameInterface;
            }
        }
        /// <summary>
        /// Element gestures are added straight to the list and are not registered with InputManager
        /// here, so this must be called before Activate for them to receive touches.
        /// </summary>
        public void LoadFromXml(string file)
        {
            gui = XmlFactory<GUIContainer>.Create(file);
            gui.Load(GameInterface);

            for (int i = 0; i < gui.Elements.Count; i++)
            {
                GUIElement element = gui.Elements[i];
                // An element with any action gets one generated gesture appended to its own
                // gesture list.
                if (element.OnClick != null || element.OnRelease != null || element.OnHold != null)
                {
                    var gesture = new Gesture();
                    if (element.Gestures == null)
                        element.Gestures = new List<Gesture>();
                    // A Pressing touch fires both OnClick and OnHold, so hold actions also run on
                    // the first frame of a touch.
                    gesture.Perform += performance =>
                    {
                        // Only the first touch of a performance is looked at.
                        if (performance.Touches[0].TouchState == Performance.TouchState.Pressing)
                        {
                            if (element.OnClick != null)
                                element.OnClick.Fire(GameInterface);
                        }
                        if (performance.Touches[0].TouchState == Performance.TouchState.Releasing)
                        {
                            if (element.OnRelease != null)
                                element.OnRelease.Fire(GameInterface);
                        }
                        if ((performance.Touches[0].TouchState == Performance.TouchState.Holding) ||
                            (performance.Touches[0].TouchState == Performance.TouchState.Pressing))
                        {
                            if (element.OnHold != null)
                                element.OnHold.Fire(GameInterface);
                        }
                    };
                    element.Gestures.Add(gesture);
                }
                if (element.Gestures != null)
                {
                    for (int j = 0; j < element.Gestures.Count; j++)
                    {
                        // The element becomes a source of the gesture's own interface.
                        element.Gestures[j].GameInterface.Sources.Add(element);

                        // Scores 10 inside the element and subtracts the horizontal plus vertical
                        // distance outside it. With top-left (100,100) and size (50,20), a touch
                        // at (160,125) is 10 + 5 = 15 outside, so it scores −5. The handler is
                        // added with +=, alongside any existing one.
                        element.Gestures[j].Score += performance =>
                        {
                            Vector2 topLeft = element.TopLeft;
                            Vector2 bottomRight = topLeft + element.Size;
                            Vector2 touch = performance.Touches[0].Position;
                            float outside = Math.Max(Math.Max(topLeft.X - touch.X, touch.X - bottomRight.X), 0f) +
                                Math.Max(Math.Max(topLeft.Y - touch.Y, touch.Y - bottomRight.Y), 0f);
                            return 10f - outside;
                        };

                        // find the gesture's gameinterface
                        GameInterface gameInterface = element.Gestures[j].GameInterface;

                        // Lets the gesture's interface also resolve properties through the state's
                        // interface.
                        if (gameInterface != null)
                            gameInterface.PropertyInterfaces.Add(GameInterface.GetProperty);

                        // Copied into the state's list so that Activate and Deactivate handle
                        // them.
                        gestures.Add(element.Gestures[j]);
                    }
                }
            }

            // Container-level gestures are not copied into the list. They are only linked here,
            // and Activate registers them straight from gui.Gestures.
            if (gui.Gestures != null)
            {
                for (int i = 0; i < gui.Gestures.Count; i++)
                {
                    GameInterface gameInterface = gui.Gestures[i].GameInterface;
                    if (gameInterface != null)
                    {
                        gameInterface.Sources.Add(GameInterface);
                        gameInterface.PropertyInterfaces.Add(GameInterface.GetProperty);
                    }
                }
            }
        }
        public void AddGestures(List<Gesture> gestures)
        {
            for (int i = 0; i < gestures.Count; i++)
                AddGesture(gestures[i]);
        }
        /// <summary>
        /// A gesture already in the list is not added twice, and its interface is linked to the
        /// state's interface only once. Registration with InputManager happens whenever the state
        /// is active.
        /// </summary>
        public void AddGesture(Gesture gesture)
        {
            if (!gestures.Contains(gesture))
                gestures.Add(gesture);

            GameInterface gameInterface = gesture.GameInterface;
            if (gameInterface != null && !gameInterface.Sources.Contains(GameInterface))
            {
                gameInterface.Sources.Add(GameInterface);
                if (gameInterface != null)
                    gameInterface.PropertyInterfaces.Add(GameInterface.GetProperty);
            }

            if (Active)
                InputManager.AddGesture(gesture);
        }
        public void RemoveGestures(List<Gesture> gestures)
        {
            for (int i = 0; i < gestures.Count; i++)
                RemoveGesture(gestures[i]);
        }
        public void RemoveGesture(Gesture gesture)
        {
            // While the state is inactive, removing the gesture from the list is enough, because
            // Activate registers only what the list holds.
            if (Active)
                InputManager.RemoveGesture(gesture);

            if (gestures.Contains(gesture))
                gestures.Remove(gesture);
        }
        #endregion

        #region Data Passing
        public object GetObject(string str)
        {
            // "GUI" is the only key recognised. It returns the loaded container, or null if no XML
            // has been loaded.
            if (str == "GUI")
                return gui;
            return null;
        }
        #endregion

        #region Back key
        public virtual bool OverrideBackKey()
        {
            return false;
        }
        #endregion
    }
}
