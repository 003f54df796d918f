/*
 * Interface language choices; System is value 0, the enum's default.
 */
namespace BooomKeys.Windows;

enum UiLanguage { System, Chinese, English, Japanese, Korean, Spanish, French, German }
