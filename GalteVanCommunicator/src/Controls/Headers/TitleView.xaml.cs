/*
 * A Grid-derived control whose constructor only loads its XAML-defined content.
 */
namespace GalteVan.Communicator.Controls.Headers {
    public partial class TitleView : Grid {
        public TitleView() {
            // Builds the markup's child elements.
            InitializeComponent();
        }
    }
}
