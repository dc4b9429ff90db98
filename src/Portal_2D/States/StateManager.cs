/*
 * Keeps a static stack of game states, where the list index is the depth and the active state
 * marks the current position. Navigation through PushState, the ActiveState setter and SendBack
 * moves that position and calls Deactivate and Activate with a direction taken from the change in
 * depth. Each Update polls the buffered input, sends keyboard input to the active state only,
 * updates every state, then removes invisible states above the active one. Draw walks draw-order
 * groups upward and stops after a group holding an opaque visible state.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;

using Portal_2D.Buffers;

namespace Portal_2D.States
{
    public class StateManager : DrawableGameComponent
    {
        private static List<State> states;
        private static State activeState;

        public static BuffererKeyboard Keyboard;
        public static BuffererGamepad Gamepad;

        public static List<State> States
        {
            get { return states; }
        }
        public static State ActiveState
        {
            get { return activeState; }
            set
            {
                if (activeState == value) return;
                // A state not yet in the list is inserted just above the current one instead of
                // being selected.
                if (!States.Contains(value))
                {
                    PushState(value);
                    return;
                }
                int activeDepth = States.IndexOf(activeState);
                int newDepth = States.IndexOf(value);
                // Direction comes from comparing the old and new indices.
                State.NavigationDirection direction = State.FromDepths(activeDepth, newDepth);

                if (activeState != null) activeState.Deactivate(direction);
                activeState = value;
                if (activeState != null) activeState.Activate(direction);
            }
        }

        public StateManager(Game game) : base(game)
        {
            // The list and input buffers are static, so constructing another manager replaces them
            // for every caller.
            states = new List<State>();
            Keyboard = new BuffererKeyboard();
            Gamepad = new BuffererGamepad();
            Initialize();
        }

        public override void Update(GameTime gameTime)
        {
            Keyboard.Update();
            Gamepad.Update();
            if(ActiveState != null)
                ActiveState.SendInputFrame(Keyboard);

            // Every state is updated, not only the active one.
            for (int i = 0; i < States.Count; i++)
            {
                States[i].Update(gameTime);
            }
            // Walks down from the top so removals don't shift indices still to visit; the active
            // state and all below it are kept, and with no active state index 0 is kept.
            for (int i = (ActiveState != null ? States.IndexOf(ActiveState) : 0), j = States.Count - 1; j > i; j--)
            {
                if (States[j].Visible == false)
                    RemoveState(States[j]);
            }
            base.Update(gameTime);
        }

        public override void Draw(GameTime gameTime)
        {
            // Each pass picks the smallest visible DrawOrder above the last one handled, so orders
            // 0 and 1 give a pass for 0, then one for 1.
            int lastDrawOrder = int.MinValue;
            while (true)
            {
                int targetStateIndex = 0;
                int currentDrawOrder = int.MaxValue;
                for (int i = States.Count - 1; i >= 0; i--)
                {
                    if (States[i].Visible && States[i].DrawOrder > lastDrawOrder)
                        if (States[i].DrawOrder < currentDrawOrder)
                            currentDrawOrder = States[i].DrawOrder;
                }
                if (currentDrawOrder == int.MaxValue)
                    break; //if none has > lastDrawOrder then end loop
                // Finds the highest-index opaque state in this group and starts drawing there;
                // with none, drawing starts at index 0.
                for (int i = States.Count - 1; i >= 0; --i)
                {
                    if (States[i].DrawOrder == currentDrawOrder && States[i].Visible && !States[i].Transparent)
                    {
                        targetStateIndex = i;
                        break;
                    }
                }
                for (int i = targetStateIndex; i < States.Count; i++)
                {
                    if (States[i].DrawOrder == currentDrawOrder && States[i].Visible)
                        States[i].Draw(gameTime);
                }
                // Once a group contains an opaque visible state, groups with a larger DrawOrder
                // are not drawn this frame.
                if (States[targetStateIndex].DrawOrder == currentDrawOrder && States[targetStateIndex].Visible && !States[targetStateIndex].Transparent)
                    break;
                lastDrawOrder = currentDrawOrder;
            }
            base.Draw(gameTime);
        }

        protected override void Dispose(bool disposing)
        {
            for (int i = 0; i < states.Count; i++)
            {
                states[i].Dispose();
            }
            base.Dispose(disposing);
        }

        private static void OverrideState(State state)
        {
            State previousState = ActiveState;

            int previousStateDepth = States.IndexOf(previousState);
            // States above the previous active one are deactivated as left behind but stay in the
            // list, with the new state appended above them.
            if (previousStateDepth + 1 != States.Count)
            {
                for (int i = previousStateDepth + 1; i < states.Count; i++)
                {
                    states[i].Deactivate(State.NavigationDirection.Backward);
                }
            }
            States.Add(state);

            if (activeState != null) activeState.Deactivate(State.NavigationDirection.Same);
            activeState = state;
            if (activeState != null) activeState.Activate(State.NavigationDirection.Same);
        }

        public static void PushState(State state)
        {
            int activeStateDepth = ActiveState != null ? States.IndexOf(ActiveState) : -1;
            // The new state goes directly above the active one, or at index 0 when none is active;
            // states already above it remain until Update prunes them once invisible.
            States.Insert(activeStateDepth + 1, state);

            if (activeState != null) activeState.Deactivate(State.NavigationDirection.Forward);
            activeState = state;
            if (activeState != null) activeState.Activate(State.NavigationDirection.Forward);
        }
        public static void AddState(State state)
        {
            states.Add(state);
        }
        public static void RemoveState(State state)
        {
            states.Remove(state);
        }
        public static void RemoveAllStates()
        {
            // States are only taken out of the list here, not disposed.
            while (states.Count != 0)
                states.Remove(states[0]);
        }

        public static void SendBack()
        {
            if (ActiveState != null)
                if (ActiveState.OverrideBackKey())
                    return;

            State newState = GetStateBefore(ActiveState);
            if (newState != null)
            {
                ActiveState = newState;
                return;
            }
            Game1.Game.Exit(); 
        }

        public static State GetStateBefore(State state)
        {
            int depth = States.IndexOf(state);
            // Returns null both for the bottom state and for a state not in the list, which makes
            // SendBack exit the game.
            if (depth > 0) return States[depth - 1];
            return null;   
        }
    }
}
