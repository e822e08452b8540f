/// <summary>
/// 非同步動作(排程與 ToAsyncAction 使用)
/// </summary>
public delegate Task AsyncAction();
