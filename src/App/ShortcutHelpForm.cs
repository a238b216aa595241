namespace LorraVex.App;

public class ShortcutHelpForm : Form
{
    public ShortcutHelpForm() => throw new NotImplementedException();
}
