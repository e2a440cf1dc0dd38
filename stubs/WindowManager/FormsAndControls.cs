// Stand-in for the host's dialogs: a text input dialog and a message box.
using System.Windows;
using System.Windows.Controls;
using Lornevia.ScreenManagement.WindowManager.FormBase;

namespace Lornevia.FormsAndControls
{
    /// <summary>
    /// A dialog with a caption, a label, a text box and OK; OK puts the text into InputString.
    /// </summary>
    public class InputForm : FormBase2
    {
        private Label label = new Label();
        private TextBox textBox = new TextBox();

        public InputForm()
        {
            Button okButton = new Button();
            okButton.Content = "OK";
            okButton.IsDefault = true;
            okButton.Click += OkButton_Click;

            StackPanel panel = new StackPanel();
            panel.Children.Add(label);
            panel.Children.Add(textBox);
            panel.Children.Add(okButton);
            Content = panel;
            SizeToContent = SizeToContent.WidthAndHeight;
        }

        public string InputCaption
        {
            get { return Title; }
            set { Title = value; }
        }

        public string InputLabel
        {
            get { return label.Content as string; }
            set { label.Content = value; }
        }

        public string InputString { get; set; }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            InputString = textBox.Text;
            Close();
        }
    }

    public interface IMessageBoxForm
    {
        MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton button);
    }

    public static class Instantiator
    {
        public static IMessageBoxForm CreateMessageBox()
        {
            return new MessageBoxForm();
        }

        private class MessageBoxForm : IMessageBoxForm
        {
            public MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton button)
            {
                return MessageBox.Show(owner, text, caption, button);
            }
        }
    }
}
