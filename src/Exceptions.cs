/*
 * Two exception types, ApiException and UnexpectedException, that carry no message or extra data.
 */
namespace Intel.DS.CameraCalibrator
{
    public class ApiException: System.Exception
    {
        public ApiException()
        { }
    }
    
    public class UnexpectedException: System.Exception
    {
        public UnexpectedException()
        { }
    }
}
