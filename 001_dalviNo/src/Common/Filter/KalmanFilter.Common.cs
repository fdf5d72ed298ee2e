/*
 * One-dimensional Kalman smoother for a stream of readings. The first call seeds the estimate with
 * the reading. Each later call keeps the state as its prediction, adds process noise to the
 * covariance, pulls the estimate toward the reading by gain K, and shrinks the covariance.
 */
namespace dalviNo.Common.Filter
{
    public class KalmanFilter : IFilter
    {
        private readonly double m_processNoise = KALMAN_FILTER_PROCESS_NOISE;
        private readonly double m_measurementNoise = KALMAN_FILTER_MEASUREMENT_NOISE;

        private double m_estimate;
        private double cov;

        public double Calculate(double value)
        {
            // An estimate of exactly 0 counts as unseeded, so a zero first reading, or an estimate
            // that lands on 0, makes the next call reseed with cov reset to 1.
            if (m_estimate == 0)
            {
                cov = m_measurementNoise;
                m_estimate = value;
            }
            else
            {
                double predictedState = m_estimate;
                double prediction_cov = cov + m_processNoise;
                // After seeding cov is 1, so K = 1.008 / 2.008 ≈ 0.50: the second reading moves m_estimate
                // halfway.
                double K = prediction_cov * (1 / (prediction_cov + m_measurementNoise));
                cov = prediction_cov - (K * prediction_cov);

                m_estimate = predictedState + (K * (value - predictedState));
            }

            return m_estimate;
        }

        /// <summary>
        /// Static initializers run before any instance is built, so the instance fields above read
        /// these values even though they are declared later.
        /// </summary>
        private static readonly double KALMAN_FILTER_PROCESS_NOISE = 0.008;
        private static readonly double KALMAN_FILTER_MEASUREMENT_NOISE = 1;
    }
}
