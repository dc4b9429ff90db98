/*
 * Runs callbacks after a countdown: each queued action carries a delay that Update reduces by the
 * caller's elapsed amount, and an action leaves the queue and runs once its delay reaches 0 or
 * below. Delay(action) picks a random delay from DelayConstant to DelayConstant+DelayVariant-1,
 * 150 to 199 by default.
 */
using System;
using System.Collections.Generic;

namespace Portal_2D.Buffers
{
    public class Delayer
    {
        #region Variables

        LinkedList<Pair> Queue = new LinkedList<Pair>();

        public Random Random = new Random();

        public int DelayConstant = 150,
                   DelayVariant = 50;
        
        #endregion

        #region Internal Classes

        public delegate void Action();
        class Pair
        {
            public short delay;
            public Action action;
        }
        
        #endregion

        #region Main Methods

        public void Delay(Action action)
        {
            short delayTime = GenerateDelayTime( );

            // Only this overload runs a non-positive delay at once; the explicit one always
            // queues, so even 0 waits for the next Update.
            if( delayTime <= 0 )
            {
                action();
                return;
            }

            Pair pair = new Pair();

            pair.delay = delayTime;
            pair.action = action;

            Queue.AddLast( pair );
        }

        public void Delay(short delay, Action action)
        {
            var pair = new Pair();

            pair.delay = delay;
            pair.action = action;

            Queue.AddLast(pair);
        }

        short GenerateDelayTime( )
        {
            return (short)( DelayConstant + Random.Next( DelayVariant ) );
        }
        
        #endregion

        #region Misc

        public void Update(short delta)
        {
            var queueNode = Queue.First;
            while (queueNode != null)
            {
                // Next is read before the node may be removed, so removal doesn't break the walk.
                var nextNode = queueNode.Next;

                Pair pair = queueNode.Value;

                pair.delay -= delta;

                if (pair.delay <= 0)
                {
                    Queue.Remove(queueNode);
                    pair.action();
                }


                queueNode = nextNode;
            }
        }

        #endregion

    }
}
