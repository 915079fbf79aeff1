namespace Launcher_vellelix.Launcher
{
    /// <summary>
    /// Mémoire allouée à Minecraft (option "Mémoire"), en Go.
    /// </summary>
    public class OptMemory
    {
        /// <summary>
        /// Choix proposés dans la liste, en Go
        /// </summary>
        public static readonly float[] DefaultValues = new float[] { 0.5f, 1, 2, 3, 4, 6, 8 };

        /// <summary>
        /// Choix sélectionné au démarrage, puis celui choisi dans la liste
        /// </summary>
        public static float DefaultValue = 1;

        public float Value { get; private set; }

        public int Megabytes
        {
            get { return (int)(Value * 1024); }
        }

        public OptMemory(float value)
        {
            Value = value;
        }

        public override string ToString()
        {
            return Value < 1 ? Megabytes + " Mo" : Value + " Go";
        }
    }
}
