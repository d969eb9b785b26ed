namespace SOLNOTEC.Support
{
    /// <summary>
    /// A new analog value.
    /// </summary>
    public delegate void SOLNOTECAnalogChanged(ushort analog);
}
