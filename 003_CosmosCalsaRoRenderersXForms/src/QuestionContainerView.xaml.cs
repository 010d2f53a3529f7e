using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    [ContentProperty("ContainerContent")]
    public partial class QuestionContainerView : global::Xamarin.Forms.ContentView
    {
        /// <summary>
        /// As the ContentProperty, child XAML fills the answer slot instead of replacing the whole
        /// card; the card itself, from this view's own XAML, comes first and becomes the content.
        /// </summary>
        public View ContainerContent
        {
            get => QuestionBodyContentView.Content;
            set { if (Content == null) Content = value; else QuestionBodyContentView.Content = value; }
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
