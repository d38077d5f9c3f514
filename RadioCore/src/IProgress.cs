namespace RadioCore;

/// <summary>Ход долгого шага: строка состояния и шкала.</summary>
public interface IProgress
{
    void Status(string text);
    void Bar(int done, int total);
}
