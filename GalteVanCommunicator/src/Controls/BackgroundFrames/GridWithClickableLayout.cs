namespace GalteVan.Communicator.Controls.BackgroundFrames;

/// <summary>
/// Представляет грид с кликабельным слоем.
/// </summary>
public class GridWithClickableLayout : Grid
{
    public GridWithClickableLayout()
    {
        // Создаем и добавляем кликабельный слой поверх существующего контента.
        ClickableLayout = new ClickableLayout(this);
        // Items with a higher ZIndex are drawn above, so 20 keeps the layer over children with the
        // default of 0.
        ClickableLayout.ZIndex = 20; // Всегда выше остальных элементов
        Add(ClickableLayout);
    }

    public ClickableLayout ClickableLayout { get; init; }
}
