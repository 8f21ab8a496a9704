/*
 * A choice setting that also carries a free-text value, used when the chosen entry is "custom".
 */
namespace Api
{
    public class ChoiceWithCustomSetting : ChoiceSetting
    {
        public string CustomValue { get; set; } = string.Empty;

        public ChoiceWithCustomSetting(string[] availableChoices) : base(availableChoices)
        {
        }
    }
}
