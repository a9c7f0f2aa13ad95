// Placeholder for the extension main script, 1.1.077.
