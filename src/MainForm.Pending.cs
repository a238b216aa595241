namespace LorraVex;

public partial class MainForm : Form
{





    private void BtnSettings_Click(object? sender, EventArgs e) => throw new NotImplementedException();
    private bool ShowPreloadProgress() => false;

}
