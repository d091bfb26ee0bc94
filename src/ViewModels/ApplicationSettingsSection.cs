/*
 * Names the sections of the application settings page.
 */
namespace JalriRel.ViewModels;

public enum ApplicationSettingsSection { About, License, Language }
