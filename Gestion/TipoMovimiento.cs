namespace BL.Gestion
{
    /// <summary>
    /// The kinds of an employee's movement (ges_empleados_movimientos.TipoMovimiento). A withdrawal
    /// is stored as 2 (EmpleadoBl's retiro passes it as a number).
    /// </summary>
    public enum TipoMovimiento
    {
        Integro = 1,
    }
}
