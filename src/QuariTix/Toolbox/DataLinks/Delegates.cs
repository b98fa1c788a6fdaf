namespace QuariTix.Toolbox.DataLinks;

/// <summary>
/// Event handler delegate type for sign up the <see cref="DataLink.ConfigChanging"/> event.
/// </summary>
public delegate void DataLinkConfigChangingEvent(object sender, DataLinkConfigChangingEventArgs e);

/// <summary>
/// Event handler delegate type for sign up the <see cref="DataLink.ConfigChanged"/> event.
/// </summary>
public delegate void DataLinkConfigChangedEvent(object sender, DataLinkConfigChangedEventArgs e);

/// <summary>
/// Event handler delegate type for sign up the <see cref="DataLink.ConfigChangeApplied"/> event.
/// </summary>
public delegate void DataLinkConfigChangeAppliedEvent(object sender, DataLinkConfigChangeAppliedEventArgs e);

/// <summary>
/// Event handler delegate type for sign up the <see cref="DataLink.Exhausted"/> event.
/// </summary>
public delegate void DataLinkExhaustedEvent(object sender, DataLinkExhaustedEventArgs e);
