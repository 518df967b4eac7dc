/*
 * Page that shows a titled web address: the constructor builds a WebviewViewModel from the given
 * title and URL and makes it the binding context.
 */
using Xamarin.Forms;
using Qualenix.Strings;
using SMBLib.Client;
using Qualenix.Controls;
using System.Runtime.CompilerServices;
using SMBLib;
using static LibUtils.CommonUtils;
using LibUtils;
using Qualenix.Utils;

namespace Qualenix
{ 
    public partial class WebviewPage : MyContentPage
    {
        /// <summary>
        /// Constructeur de page
        /// </summary>
		public WebviewPage(string pTitle, string pUrl)
		{
            InitializeComponent();

            viewModel = new WebviewViewModel(pTitle, pUrl);
            BindingContext = viewModel;
		}

        private WebviewViewModel viewModel;
    }
}
