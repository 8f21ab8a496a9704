/*
 * Restricts a setting to a fixed list of strings, checks candidate values against that list and
 * turns list entries into localised display text. ObjType 1 marks this kind of setting.
 */
namespace Api
{
    public class ChoiceSetting : Setting
    {
        /// <summary>
        /// Null after the parameterless constructor; IsValidValue and TranslateAvailableChoice both
        /// loop over it, so it must be assigned before either is called.
        /// </summary>
        public string[] AvailableChoices;

        public ChoiceSetting()
        {
            ObjType = 1;
        }

        internal ChoiceSetting(string[] availableChoices)
        {
            AvailableChoices = availableChoices;
            ObjType = 1;
        }

        public override bool IsValidValue(string value)
        {
            // Exact, case-sensitive match against each entry, so "Yes" fails against a list
            // holding "yes".
            foreach(string choice in AvailableChoices)
            {
                if(choice == value)
                {
                    return true;
                }
            }

            return false;
        }

        public string TranslateAvailableChoice(string availableChoice)
        {
            // "yes" and "no" have their own shared translation entries, so they bypass the
            // per-setting label list.
            if(availableChoice == "yes" || availableChoice == "no")
            {
                return Lang.Translate("SettingsDefs", availableChoice);
            }
            else
            {
                for(int i = 0; i < AvailableChoices.Length; i++)
                {
                    if(AvailableChoices[i] == availableChoice)
                    {
                        // The per-setting translation holds one label per choice, separated by
                        // '|', in the same order as AvailableChoices; with choices ["low","high"]
                        // and a translation "Low|High", "high" sits at index 1 and maps to "High".
                        string[] choicesTranslated = Lang.Translate("SettingsDefs", Name + "--choices").Replace("%PRODUCT%", Product.Name).Split('|');

                        // A translation with a single entry, or too few entries for this index, is
                        // ignored; the loop goes on to any later duplicate and finally falls back
                        // to the raw choice.
                        if(choicesTranslated.Length > 1 && choicesTranslated.Length > i)
                        {
                            return choicesTranslated[i];
                        }
                    }
                }

                return availableChoice;
            }
        }
    }
}
