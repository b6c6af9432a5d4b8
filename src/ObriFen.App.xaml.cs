namespace QuanoNix.Setup;
