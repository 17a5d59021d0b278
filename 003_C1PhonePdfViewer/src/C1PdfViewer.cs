using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace C1.Phone.PdfViewer
{
    /// <summary>
    /// Shows a PDF document one page at a time: the page is laid out as elements (a PdfPageElement),
    /// with commands to move between pages, zoom and find text, and events for reading errors and
    /// links to web addresses.
    /// </summary>
    public class C1PdfViewer : ContentControl
    {
        /// <summary>
        /// Factor of one zoom step.
        /// </summary>
        private const double ZoomStep = 1.25;

        private PdfParser _parser;
        private List<PdfPage> _pages = new List<PdfPage>();
        private PdfPageElement _pageElement;
        private readonly Border _zoomBorder = new Border();
        private ViewMode _viewMode;

        /// <summary>
        /// Page index and text offset of the last found text; page -1 if none.
        /// </summary>
        private int _foundPage = -1;
        private int _foundOffset = -1;

        public C1PdfViewer()
        {
            Zoom = 1;
            Content = _zoomBorder;
            PreviousPageCommand = new ViewerCommand(p => GoToPage(PageNumber - 2));
            NextPageCommand = new ViewerCommand(p => GoToPage(PageNumber));
            FirstPageCommand = new ViewerCommand(p => GoToPage(0));
            LastPageCommand = new ViewerCommand(p => GoToPage(PageCount - 1));
            FindNextCommand = new ViewerCommand(p => Find(true));
            FindPreviousCommand = new ViewerCommand(p => Find(false));
            IncreaseZoomCommand = new ViewerCommand(p => SetZoom(Zoom * ZoomStep));
            DecreaseZoomCommand = new ViewerCommand(p => SetZoom(Zoom / ZoomStep));
        }

        /// <summary>
        /// An error was met while reading the document.
        /// </summary>
        public event EventHandler<ParsingErrorEventArgs> ParsingError;

        /// <summary>
        /// A link of the document asks to open a web address.
        /// </summary>
        public event EventHandler<RequestNavigateEventArgs> RequestNavigate;

        public ICommand PreviousPageCommand { get; private set; }

        public ICommand NextPageCommand { get; private set; }

        public ICommand FirstPageCommand { get; private set; }

        public ICommand LastPageCommand { get; private set; }

        public ICommand FindNextCommand { get; private set; }

        public ICommand FindPreviousCommand { get; private set; }

        public ICommand IncreaseZoomCommand { get; private set; }

        public ICommand DecreaseZoomCommand { get; private set; }

        /// <summary>
        /// The text the find commands look for (case is ignored).
        /// </summary>
        public string FindText { get; set; }

        public ViewMode ViewMode
        {
            get { return _viewMode; }
            set
            {
                _viewMode = value;
                FitPage();
            }
        }

        /// <summary>
        /// The number of the page shown, from 1; 0 with no document.
        /// </summary>
        public int PageNumber { get; private set; }

        public int PageCount
        {
            get { return _pages.Count; }
        }

        /// <summary>
        /// Scale of the page shown (1: PDF points at the phone's DPI).
        /// </summary>
        public double Zoom { get; private set; }

        /// <summary>
        /// The text block that holds the last found text.
        /// </summary>
        internal TextBlock FoundTextBlock { get; private set; }

        internal PdfPageElement PageElement
        {
            get { return _pageElement; }
        }

        /// <summary>
        /// Reads the document and shows its first page. A file that can't be read raises
        /// ParsingError and throws.
        /// </summary>
        public void LoadDocument(Stream stream, string password = null)
        {
            try
            {
                _parser = new PdfParser(stream, password, (sender, e) => OnParsingError(e));
            }
            catch (Exception e)
            {
                OnParsingError(new ParsingErrorEventArgs(e));
                throw;
            }
            _parser.RequestNavigate += (sender, e) =>
            {
                if (RequestNavigate != null)
                {
                    RequestNavigate(this, e);
                }
            };
            _parser.NavigatePage += page => GoToPage(page.PageIndex);
            _pages = _parser.Pages.ToList();
            _foundPage = _foundOffset = -1;
            PageNumber = 0;
            GoToPage(0);
        }

        private void OnParsingError(ParsingErrorEventArgs e)
        {
            if (ParsingError != null)
            {
                ParsingError(this, e);
            }
        }

        private void GoToPage(int index)
        {
            if (index < 0 || index >= _pages.Count || index == PageNumber - 1)
            {
                return;
            }
            var element = new PdfPageElement(_pages[index]);
            try
            {
                // Reading the index lays out the whole page: header, commands and annotations.
                var unused = element.TextBlockIndex;
            }
            catch (Exception e)
            {
                OnParsingError(new ParsingErrorEventArgs(e));
            }
            _pageElement = element;
            _zoomBorder.Child = element;
            PageNumber = index + 1;
            FoundTextBlock = null;
            FitPage();
        }

        private void FitPage()
        {
            if (_viewMode == ViewMode.FitWidth && _pageElement != null && ActualWidth > 0)
            {
                SetZoom(ActualWidth / _pageElement.Width);
            }
        }

        private void SetZoom(double zoom)
        {
            Zoom = zoom;
            _zoomBorder.RenderTransform = new ScaleTransform { ScaleX = zoom, ScaleY = zoom };
        }

        /// <summary>
        /// Moves to the next (or previous) place of FindText in the document's text, going round at
        /// its end, and shows its page.
        /// </summary>
        private void Find(bool forward)
        {
            if (string.IsNullOrEmpty(FindText) || _pages.Count == 0)
            {
                return;
            }
            int page = _foundPage >= 0 ? _foundPage : Math.Max(0, PageNumber - 1);
            int from = _foundPage >= 0 ? _foundOffset + (forward ? 1 : -1) : (forward ? 0 : int.MaxValue);
            for (int i = 0; i <= _pages.Count; i++)
            {
                string text = _pages[page].PageText ?? "";
                int offset = forward
                    ? (from <= text.Length ? text.IndexOf(FindText, Math.Max(0, from), StringComparison.OrdinalIgnoreCase) : -1)
                    : (from >= 0 && text.Length > 0 ? text.LastIndexOf(FindText, Math.Min(from, text.Length - 1), StringComparison.OrdinalIgnoreCase) : -1);
                if (offset >= 0)
                {
                    _foundPage = page;
                    _foundOffset = offset;
                    GoToPage(page);
                    FoundTextBlock = FindTextBlock(offset);
                    return;
                }
                page = (page + (forward ? 1 : _pages.Count - 1)) % _pages.Count;
                from = forward ? 0 : int.MaxValue;
            }
        }

        /// <summary>
        /// The text block of the page shown that holds the text offset (else the first that holds
        /// FindText).
        /// </summary>
        private TextBlock FindTextBlock(int offset)
        {
            var index = _pageElement.TextBlockIndex;
            var block = index.Where(p => p.Value <= offset && offset < p.Value + p.Key.Text.Length).Select(p => p.Key).FirstOrDefault();
            return block ?? index.Keys.FirstOrDefault(b => b.Text.IndexOf(FindText, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private class ViewerCommand : ICommand
        {
            private readonly Action<object> _execute;

            public ViewerCommand(Action<object> execute)
            {
                _execute = execute;
            }

            public event EventHandler CanExecuteChanged;

            public bool CanExecute(object parameter)
            {
                return true;
            }

            public void Execute(object parameter)
            {
                _execute(parameter);
            }
        }
    }
}
