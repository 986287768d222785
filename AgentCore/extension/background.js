// Service worker of the managed extension: it logs the installed version when the browser installs or updates it.
chrome.runtime.onInstalled.addListener(() => console.log("Extensao gerenciada " + chrome.runtime.getManifest().version));
