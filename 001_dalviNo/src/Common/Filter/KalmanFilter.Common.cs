namespace dalviNo.Common.Filter
{
    public class KalmanFilter : IFilter
    {
        private readonly double R = KALMAN_FILTER_PROCESS_NOISE;
        private readonly double Q = KALMAN_FILTER_MEASUREMENT_NOISE;

        private double x;
        private double cov;

        public double Calculate(double value)
        {
            // Zero means unseeded, so a reading of exactly 0 leaves the next value to seed again.
            if (x == 0)
            {
                cov = Q;
                x = value;
            }
            else
            {
                double predictedState = x;
                double prediction_cov = cov + R;
                // After seeding cov is 1, so K = 1.008 / 2.008 ≈ 0.50: the second reading moves x
                // halfway.
                double K = prediction_cov * (1 / (prediction_cov + Q));
                cov = prediction_cov - (K * prediction_cov);

                x = predictedState + (K * (value - predictedState));
            }

            return x;
        }

        private static readonly double KALMAN_FILTER_PROCESS_NOISE = 0.008;
        private static readonly double KALMAN_FILTER_MEASUREMENT_NOISE = 1;
    }
}
