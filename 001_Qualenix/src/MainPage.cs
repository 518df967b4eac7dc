/*
 * Builds the app's three-tab shell of server, client and browse pages, whose tab titles are bound
 * to the localized string table. On iOS each page is wrapped in a MyNavigationPage with an icon,
 * and NavigationHelperClose hooks the wrapper's removal and pop events so that closed pages get
 * CallOnPageClosed and lose their binding context. Back navigation returns to the first tab before
 * leaving. GetPage finds a tab by page type in either layout, and Current locates the instance
 * from Application.Current.MainPage.
 */
using System.Linq;
using Qualenix.Strings;
using Xamarin.Forms;
using Qualenix.Controls;

namespace Qualenix
{
    public class MainPage : TabbedPage
    {
        public MainPage()
        {
            smbPage = new SMBPage();

            clientPage = new ExploreNetworksPage();

            browsePage = new ExploreSharesPage();



            //SET BINDING
            smbPage.SetBinding(ContentPage.TitleProperty, new Binding("STRINGS[SMB_SERVER].Value", source: LocalizedStrings.Instance));
            clientPage.SetBinding(ContentPage.TitleProperty, new Binding("STRINGS[SMB_CLIENT].Value", source: LocalizedStrings.Instance));
            browsePage.SetBinding(ContentPage.TitleProperty, new Binding("STRINGS[BROWSE].Value", source: LocalizedStrings.Instance));


            // Once a page is wrapped, the tab shows the wrapper's Title, so the bindings are set
            // again on the wrappers below while the inner pages keep their own.
            if (Device.RuntimePlatform == Device.iOS)
            {
                smbPage = new MyNavigationPage(smbPage)
                {
                    Icon = "rocket.png"
                };

                clientPage = new MyNavigationPage(clientPage)
                {
                    Icon = "computer.png"
                };

                browsePage = new MyNavigationPage(browsePage)
                {
                    Icon = "folder.png"
                };


                //SET BINDING
                smbPage.SetBinding(ContentPage.TitleProperty, new Binding("STRINGS[SMB_SERVER].Value", source: LocalizedStrings.Instance));
                clientPage.SetBinding(ContentPage.TitleProperty, new Binding("STRINGS[SMB_CLIENT].Value", source: LocalizedStrings.Instance));
                browsePage.SetBinding(ContentPage.TitleProperty, new Binding("STRINGS[BROWSE].Value", source: LocalizedStrings.Instance));



                // Only iOS wrappers get these handlers; on other platforms the pages are added
                // directly and get no such cleanup.
                NavigationHelperClose((NavigationPage)smbPage);
                NavigationHelperClose((NavigationPage)clientPage);
                NavigationHelperClose((NavigationPage)browsePage);
            }

            SetColors();
            Children.Add(smbPage);
            Children.Add(clientPage);
            Children.Add(browsePage);
            // Seeds the shell title from the first tab; OnCurrentPageChanged keeps it in sync
            // afterwards.
            Title = Children[0].Title;
        }


        public static void NavigationHelperClose(Xamarin.Forms.NavigationPage pPage)
        {
            // Removal clears the page's Title value, which drops its localized binding. It then
            // notifies the page and nulls BindingContext so the page no longer references its view
            // model.
            pPage.RemovePageRequested += (object sender, Xamarin.Forms.Internals.NavigationRequestedEventArgs e) =>
            {
                if (e.Page != null)
                {
                    e.Page.ClearValue(ContentPage.TitleProperty);
                    if (e.Page is MyContentPage)
                        ((MyContentPage)e.Page).CallOnPageClosed();
                    else if (e.Page is MyCarouselPage)
                        ((MyCarouselPage)e.Page).CallOnPageClosed();

                    e.Page.BindingContext = null;
                }
            };

            // A single pop gets the same close notification and context release, but keeps the
            // Title.
            pPage.Popped += (object sender, NavigationEventArgs e) =>
            {
                if (e.Page != null)
                {
                    if (e.Page is MyContentPage)
                        ((MyContentPage)e.Page).CallOnPageClosed();
                    else if (e.Page is MyCarouselPage)
                        ((MyCarouselPage)e.Page).CallOnPageClosed();

                    e.Page.BindingContext = null;
                }
            };

            pPage.PoppedToRoot += (object sender, NavigationEventArgs e) =>
            {
                // Only PoppedToRootEventArgs carries the list of removed pages; with any other
                // args or a null list, nothing is closed.
                var lPoppedPages = e as PoppedToRootEventArgs;
                if (lPoppedPages != null && lPoppedPages.PoppedPages != null)
                {
                    foreach (var lEach in lPoppedPages.PoppedPages)
                    {
                        if (lEach is MyContentPage)
                            ((MyContentPage)lEach).CallOnPageClosed();
                        else if (lEach is MyCarouselPage)
                            ((MyCarouselPage)lEach).CallOnPageClosed();

                        lEach.BindingContext = null;
                    }
                }
            };
        }

        /// <summary>
        /// Executé lorsque le bouton retour est cliqué. 
        /// </summary>
        /// <returns>true pour annuler le back, false pour executer le back normalement</returns>
        protected override bool OnBackButtonPressed()
        {
            // Example: on the browse tab, Back selects the first tab and returns true to consume
            // the press. Only on the first tab does the base behaviour run.
            if (CurrentPage != Children.FirstOrDefault())
            {
                CurrentPage = Children.FirstOrDefault();
                return true;
            }

            return base.OnBackButtonPressed();
        }

        /// <summary>
        /// Get the corresponding page typed
        /// </summary>
        public T GetPage<T>()
        {
            T lRet = default(T);

            // On iOS the tabs are navigation wrappers, so the match is on each wrapper's RootPage;
            // elsewhere it is on the tab itself. With no match the result is default(T), which is
            // null for reference types.
            if (Device.RuntimePlatform == Device.iOS)
            {
                NavigationPage lNavigationPage = Children.FirstOrDefault(a => a is NavigationPage && ((NavigationPage)a).RootPage is T) as NavigationPage;
                if (lNavigationPage != null)
                {
                    lRet = (T)(object)lNavigationPage.RootPage;
                }
            }
            else
            {
                Page lPage = Children.FirstOrDefault(a => a is T);
                if (lPage != null)
                {
                    lRet = (T)(object)lPage;
                }
            }

            return lRet;
        }

        #region PROPERTIES
        /// <summary>
        /// Get the right page Instance
        /// </summary>
        public static MainPage Current
        {
            get
            {
                //TOP LEVEL NAVIGATION
                var navPage = Application.Current.MainPage as MainPage;
                // Falls back to the root of a NavigationPage main page. MainPage must be one of
                // these two shapes, because any other page type makes the cast yield null and
                // dereferencing it throws.
                if (navPage == null)
                    navPage = ((Application.Current.MainPage as NavigationPage).RootPage as MainPage);

                return navPage;
            }
        }
        #endregion

        #region METHODS
        /// <summary>
        /// Executé lorsque la page est en cours d'affichage
        /// </summary>
        protected override void OnCurrentPageChanged()
        {
            base.OnCurrentPageChanged();
            // A tab with a null Title, or no current page, gives an empty title instead of null.
            Title = this.CurrentPage?.Title ?? string.Empty;
        }

        private void SetColors()
        {
            // Dynamic resources are looked up by key and reapplied if that resource entry changes
            // later.
            this.SetDynamicResource(BackgroundColorProperty, "AppBackground");
            this.SetDynamicResource(BarBackgroundColorProperty, "Primary");
            this.SetDynamicResource(BarTextColorProperty, "MyAdsForeground");
        }
        #endregion

        #region VARIABLES
        Page browsePage;
        Page smbPage;
        Page clientPage;
        Page testPage;

        #endregion
    }
}
