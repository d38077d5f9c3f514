namespace RadioCore;

/// <summary>Protocol failure (a page, image, or firmware header we don't recognise).</summary>
public sealed class DfuException(string m) : Exception(m);
