namespace GoogleDriveClient.Classes
{
    /// <summary>
    /// Enumeracion para aclarar los resultados que se pueden llegar a obtener
    /// </summary>
    public enum OperationResult
    {
        /// <summary>
        /// La operacion se realizo exitosamente.
        /// </summary>
        Done,

        /// <summary>
        /// Error al querer cargar o bajar archivos, o algun otro lado donde fallo la operacion
        /// </summary>
        Error,

        /// <summary>
        /// Operacion cancelada
        /// </summary>
        Canceled,

        /// <summary>
        /// Existe otra operacion pendiente, solo se puede procesar una operacion por vez
        /// </summary>
        AnotherOperationInProcess,

        /// <summary>
        /// Se acabo el tiempo de espera de respuesta por parte del servidor web
        /// </summary>
        Timeout,

        /// <summary>
        /// No se ha logueado al sistema
        /// </summary>
        NotLogged,

        /// <summary>
        /// No ha sido posible obtener el token de autorizacion
        /// </summary>
        RequestTokenFailed,

        /// <summary>
        /// No se tiene acceso a la cuenta de Google Drive.
        /// </summary>
        AccessDenied,

        /// <summary>
        /// No se tiene acceso para obtener el token de acceso
        /// </summary>
        RequestAccessTokenDenied,

        /// <summary>
        /// El archivo o cualquier otro recurso solicitado no existe dentro de la cuenta de Drive.
        /// </summary>
        NotExists,

        /// <summary>
        /// El archivo en cuestion ya existe. Si se procesa nuevamente se pueden sobreescribir los datos modificados sobre el archivo.
        /// </summary>
        Exists,

        /// <summary>
        /// No se ha realizado ninguna operacion. Es el valor inicial de algun elemento de este tipo.
        /// </summary>
        None
    }
}
