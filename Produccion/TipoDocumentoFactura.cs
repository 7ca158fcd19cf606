namespace BL.Produccion
{
    /// <summary>
    /// The filters of RevisarDocumentoBl's invoice lists: all documents, one kind of document
    /// (by its gen_facturas_tipos_documentos.Sigla), or by the latest state (ESTADO, with APROBADA
    /// or RECHAZADA).
    /// </summary>
    public enum TipoDocumentoFactura
    {
        TODAS = 0,
        FACTURAS = 1,
        CUENTAS_COBRO = 2,
        POLIZA_CUMPLIMIENTO = 3,
        OBLIGACIONES_LEGALES = 4,
        RELACION_BCA_LIV = 5,
        ANTICIPOS = 6,
        ESTADO = 7,
        APROBADA = 8,
        RECHAZADA = 9,
    }
}
