/*
 * Holds a named bit with an on/off state and prints it as a padded name followed by ON or OFF.
 */
namespace Zaldalor.BIO
{
    [System.Serializable]
    public class BioBit
    {
        public string Name { get; set; }
        public bool IsBitOn { get; set; }

        override public string ToString()
        {
            return string.Format("[B] {0,-20} [{1}]", Name, IsBitOn ? "ON" : "OFF");
        }
    }
}
