// Display density and visual theme are kept in localStorage and applied to the document as
// data attributes that site.css reads; they are applied again on every page load.
window.dailyForecastPreferences = {
    getDisplayDensity: () => localStorage.getItem("dailyForecast.displayDensity") || "small",
    getVisualTheme: () => localStorage.getItem("dailyForecast.visualTheme") || "light",
    setDisplayDensity: value => localStorage.setItem("dailyForecast.displayDensity", value),
    setVisualTheme: value => localStorage.setItem("dailyForecast.visualTheme", value),
    applyDisplayDensity: value => document.documentElement.setAttribute("data-density", value),
    applyVisualTheme: value => document.documentElement.setAttribute("data-theme", value)
};
window.dailyForecastPreferences.applyDisplayDensity(window.dailyForecastPreferences.getDisplayDensity());
window.dailyForecastPreferences.applyVisualTheme(window.dailyForecastPreferences.getVisualTheme());
