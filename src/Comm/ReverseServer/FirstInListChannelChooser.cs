/*
 * Chooses a channel by always returning the first one offered, through a shared instance created
 * on first use. A null array throws ArgumentNullException, and an empty one yields null.
 */
using System;

namespace ElveRo.CALLAREL.Utils.Comm.ReverseServer  {

    public class FirstInListChannelChooser : IChannelChooser {

        private static IChannelChooser instance;

        public static IChannelChooser Instance {
            get {
                if (instance == null)
                instance = new FirstInListChannelChooser();
                return instance;
            }
        }

        public IChannel Choose(IChannel[] from) {
            if (from == null) throw new ArgumentNullException("from");
            if (from.Length == 0) return null;
            return from[0];
        }
    }
}
