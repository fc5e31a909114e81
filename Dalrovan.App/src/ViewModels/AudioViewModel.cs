/*
 * Defines the actions and triggers available to automatic volume rules.
 */
namespace Dalrovan.App.ViewModels;

public enum AudioRuleAction { SetLevel, Preset, Restore, Reminder }

public enum AudioRuleTrigger { Manual, Daily, Headphones, Output }
