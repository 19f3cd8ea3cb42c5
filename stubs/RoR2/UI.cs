// Stand-in for the game's UI (RoR2.UI): the event system a dialog opens on, and SimpleDialogBox, whose open dialogs
// the host reads from a static list, their header, text and buttons read through Language. Nothing is drawn.
using System.Collections.Generic;
using System.Linq;

namespace RoR2.UI
{
    public class MPEventSystem { }

    public class SimpleDialogBox
    {
        public static readonly List<SimpleDialogBox> instancesList = new List<SimpleDialogBox>();

        public MPEventSystem owner { get; private set; }
        public TokenParamsPair headerToken;
        public TokenParamsPair descriptionToken;
        readonly List<string> buttonTokens = new List<string>();

        public static SimpleDialogBox Create(MPEventSystem owner = null)
        {
            var box = new SimpleDialogBox { owner = owner };
            instancesList.Add(box);
            return box;
        }

        public void AddCancelButton(string token) => buttonTokens.Add(token);

        public string header => Language.GetStringFormatted(headerToken.token, headerToken.formatParams);
        public string description => Language.GetStringFormatted(descriptionToken.token, descriptionToken.formatParams);
        public IEnumerable<string> buttons => buttonTokens.Select(Language.GetString);

        public struct TokenParamsPair
        {
            public string token;
            public object[] formatParams;

            public TokenParamsPair(string token, params object[] formatParams)
            {
                this.token = token;
                this.formatParams = formatParams;
            }
        }
    }
}
