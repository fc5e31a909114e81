/*
 * Declares two enums: three kinds of browser data and two engines.
 */
namespace Dalrovan.Core.Browsers;

public enum BrowserDataKind { Cache, History, SiteData }

public enum BrowserEngine { Chromium, Firefox }
