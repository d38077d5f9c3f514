namespace RadioCore;

/// <summary>Ошибка шага, понятная человеку: текст показывается как есть.</summary>
public sealed class FlashException(string m) : Exception(m);
