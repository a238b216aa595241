namespace LorraVex.Viewer;

public class ViewerForm : Form
{
    public ViewerForm(List<string> paths, int index) => throw new NotImplementedException();
}
