/*
 * Selectable application languages: French or English.
 */
namespace CopyMoveTool.Services;

public enum AppLanguage { French, English }
