// Placeholder for the model list that 1.1.078 adds.
