-- Picture store of the viewer (PostgreSQL). One row per picture or movie taken in.
CREATE TABLE IF NOT EXISTS tbl_pictures_information (
    col_id                  serial PRIMARY KEY,
    col_capture_date        timestamp,
    col_file_original_name  text NOT NULL,
    col_file_physical_name  text NOT NULL,
    col_file_size           integer NOT NULL,
    col_sha256              char(64) NOT NULL,
    col_manual_flag         integer NOT NULL,
    col_retrieve_date       timestamp NOT NULL,
    col_delete_flag         integer NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS idx_pictures_sha256 ON tbl_pictures_information (col_sha256);
