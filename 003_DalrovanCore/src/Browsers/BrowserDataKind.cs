namespace Dalrovan.Core.Browsers;

public enum BrowserDataKind { Cache, History, SiteData, Cookies }

public enum BrowserEngine { Chromium, Firefox }
