namespace FentaLix
{
    /// <summary>
    /// One row of the layer standard: name, ACI colour, linetype, and whether the layer starts
    /// locked or hidden.
    /// </summary>
    public sealed class LayerDef
    {
        public string Name { get; }
        // short because it goes straight into Color.FromColorIndex.
        public short Aci { get; }
        public string Linetype { get; }
        public bool Locked { get; }
        public bool Hidden { get; }

        public LayerDef(string name, short aci, string linetype, bool locked, bool hidden)
        {
            Name = name;
            Aci = aci;
            Linetype = linetype;
            Locked = locked;
            Hidden = hidden;
        }
    }
}
