using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    [ContentProperty("ContainerContent")]
    public partial class QuestionContainerView : global::Xamarin.Forms.ContentView
    {
        /// <summary>
        /// As the ContentProperty, child XAML fills the answer slot instead of replacing the whole
        /// card.
        /// </summary>
        public View ContainerContent
        {
            get => QuestionBodyContentView.Content;
            set => QuestionBodyContentView.Content = value;
        }

        /// <summary>
        /// Plain CLR property, so it cannot be bound.
        /// </summary>
        public string SupportingText
        {
            get => SupportingTextLabel.Text;
            set => SupportingTextLabel.Text = value;
        }


        public QuestionContainerView()
        {
            InitializeComponent();
        }
    }
}
