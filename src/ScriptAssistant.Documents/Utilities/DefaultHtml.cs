namespace Utilities
{
    public static class DefaultHtml
    {
        /// <summary>
        /// The leading and trailing newlines keep the rules on their own lines inside the style
        /// tag. additionalCss is appended after them, so its rules override defaults of equal
        /// specificity. Indent levels step 2em each, so level 3 is 6em.
        /// </summary>
        private const string DefaultCss = @"
    body {
        font-family: Calibri, Arial, Sans-Serif;
        margin: 8px;
    }
    .vid-header {
        margin: 0 0 4px 0;
    }
    .body-text p, .body-text li {
        margin: 0;
    }
    .indent-level-1 { margin-left: 2em; }
    .indent-level-2 { margin-left: 4em; }
    .indent-level-3 { margin-left: 6em; }
    .indent-level-4 { margin-left: 8em; }
    .tab {
        white-space: pre;
    }
";

        /// <summary>
        /// The opening of a page (doctype, head with the default CSS plus additionalCss, and the
        /// body tag); callers append a fragment. The HTML 4.01 doctype without a system identifier
        /// keeps the page in quirks mode, where CSS takes the "RRGGBB" colours of ToRgbString.
        /// </summary>
        public static string GetDefaultHtmlHeader(string? additionalCss = null) =>
            "<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.01 Transitional//EN\">\n" +
            "<html>\n<head>\n<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\">\n" +
            $"<style type=\"text/css\">{DefaultCss}{additionalCss}</style>\n</head>\n<body>\n";
    }
}
