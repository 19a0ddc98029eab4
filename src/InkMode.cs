namespace KantanBroadcast;

public enum InkMode { Off, Pen, Eraser }
