/*
 * Choice sets used by the settings: taskbar arrow style, rate and traffic units, billing cycle
 * mode and overlay corner.
 */
namespace HighspeedMonitor;

public enum TaskbarArrowStyle { Arrows, Letters }

public enum RateUnit { Auto, Kbitps, KBps, Mbitps, MBps, Gbitps, GBps }

public enum TrafficUnit { GB, GiB }

public enum BillingCycleMode { MonthlyOnDay, EveryNDays }

public enum OverlayCorner { BottomRight, TopRight, TopLeft, BottomLeft }
