namespace QuariTix.Toolbox.PacketStructures.Metrics;

/// <summary>
/// Interface for a structure expression for a field.
/// </summary>
/// <typeparam name="T">The type of the expression.</typeparam>
    public interface IStructureExpression<T> 
       where T : IStructureExpression<T>
    {
    /// <summary>
    /// Gets the expression for the structure.
    /// </summary>
       StructureExpression Expression { get; }

       /// <summary>
       /// Unary plus operator.
       /// </summary>
       /// <param name="expression">The expression.</param>
       /// <returns>The evaluated result.</returns>
       static abstract T operator +(T expression);

       /// <summary>
       /// Unary minus operator.
       /// </summary>
       /// <param name="expression">The expression.</param>
       /// <returns>The evaluated result.</returns>
       static abstract T operator -(T expression);

       /// <summary>
       /// Binary plus operator.
       /// </summary>
       /// <param name="left">The left value and type holder.</param>
       /// <param name="right">The right value.</param>
       /// <returns>The evaluated result.</returns>
       static abstract T operator +(T left, T right);

       /// <summary>
       /// Binary minus operator
       /// </summary>
       /// <param name="left">The left value and type holder.</param>
       /// <param name="right">The right value.</param>
       /// <returns>The evaluated result.</returns>
       static abstract T operator -(T left, T right);
    }
